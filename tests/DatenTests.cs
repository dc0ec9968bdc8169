/*
 * Tests preset selection, the destination summary text, the job JSON that Kern.AuftragJson builds
 * from a Daten and a Vorgabe, and byte formatting. Each test starts from a fresh Daten, so it
 * relies on that object's built-in presets, watermark settings and size keys.
 */
using System.Text.Json.Nodes;

namespace IMAGEsize.Tests;

public class DatenTests
{
    [Fact]
    public void GewaehlteVorgabeWirdAktiv()
    {
        Daten d = new();
        // Single throws unless the default Daten holds exactly one preset with this name.
        Vorgabe web = d.Vorgaben.Single(v => v.Name == "Web und Social Media");
        d.AktiveVorgabe = web.Id;
        Assert.Same(web, d.Aktiv);
        // An unknown id falls back to the first preset.
        d.AktiveVorgabe = "weg";
        Assert.Same(d.Vorgaben[0], d.Aktiv);
    }

    [Fact]
    public void ZielTextNenntGroessenUndZiel()
    {
        Daten d = new();
        // The third default preset's size keys turn into display names joined by a comma, followed
        // by its destination.
        Assert.Equal("Instagram, Facebook · Ordner „IMAGEsize“ neben den Fotos", d.ZielText(d.Vorgaben[2]));
        // The unknown key "gibtsnicht" is dropped from the text. Destination "ordner" with no
        // folder set reads as not yet chosen.
        Vorgabe v = new() { Groessen = ["voll", "gibtsnicht"], Ziel = "ordner" };
        Assert.Equal("Volle Größe · Ordner noch nicht gewählt", d.ZielText(v));
        v.Ordner = Path.Combine("a", "Fotos");
        // Once a folder is set, only its last path segment is quoted.
        Assert.Equal("Volle Größe · „Fotos“", d.ZielText(v));
        // The second default preset has no size names, yet the separator is still written.
        Assert.Equal(" · ersetzt die Originale (Originale in den Papierkorb)", d.ZielText(d.Vorgaben[1]));
        d.Vorgaben[1].Originale = "loeschen";
        Assert.Equal(" · ersetzt die Originale (Originale werden gelöscht)", d.ZielText(d.Vorgaben[1]));
    }

    [Fact]
    public void AuftragNimmtHoechstensFuenfGroessenInReihenfolge()
    {
        Daten d = new();
        // Seven keys are given and one is unknown. The remaining valid keys are kept in order up
        // to five, so "instagram", the sixth valid one, is cut.
        Vorgabe v = new() { Groessen = ["linkedin", "gibtsnicht", "voll", "x", "bluesky", "pinterest", "instagram"] };
        JsonObject a = Kern.AuftragJson(d, v, ["a.jpg"], []);
        Assert.Equal(["LinkedIn", "Volle Größe", "X", "Bluesky", "Pinterest"],
            a["groessen"]!.AsArray().Select(g => g!["name"]!.GetValue<string>()));
        // These four values are what a new Vorgabe contributes by default.
        Assert.Equal("daneben", a["ziel"]!["art"]!.GetValue<string>());
        Assert.Equal("alle", a["metadaten"]!["art"]!.GetValue<string>());
        Assert.Equal("original", a["dateidatum"]!.GetValue<string>());
        Assert.Equal("keine", a["umbenennen"]!.GetValue<string>());

        // A preset with no sizes still yields one full-size entry with limit "voll".
        JsonObject leer = Kern.AuftragJson(d, new Vorgabe(), ["a.jpg"], []);
        JsonNode g = Assert.Single(leer["groessen"]!.AsArray())!;
        Assert.Equal("Volle Größe", g["name"]!.GetValue<string>());
        Assert.Equal("voll", g["grenze"]!.GetValue<string>());
    }

    [Fact]
    public void WasserzeichenNurWennVorgabeEsWillUndEtwasDaIst()
    {
        Daten d = new();
        Vorgabe v = new() { Wasserzeichen = true };
        // Text made only of whitespace, with no logo, counts as nothing to stamp, so the key is
        // absent.
        d.Wasserzeichen.Text = "  ";
        Assert.Null(Kern.AuftragJson(d, v, [], [])["wasserzeichen"]);
        d.Wasserzeichen.Logo = "logo.png";
        Assert.Equal("logo.png", Kern.AuftragJson(d, v, [], [])["wasserzeichen"]!["logo"]!.GetValue<string>());
        // Replacing the whole settings object drops the earlier logo.
        d.Wasserzeichen = new() { Text = "© Ich" };
        Assert.Equal("© Ich", Kern.AuftragJson(d, v, [], [])["wasserzeichen"]!["text"]!.GetValue<string>());
        // The preset's flag wins even when watermark text exists.
        v.Wasserzeichen = false;
        Assert.Null(Kern.AuftragJson(d, v, [], [])["wasserzeichen"]);
    }

    [Fact]
    public void BytesInTausenderschritten()
    {
        // Units step by 1000, not 1024.
        Assert.Equal("999 Bytes", Text.Bytes(999));
        // Replace evens out the culture's decimal separator.
        Assert.Equal("1.5 MB", Text.Bytes(1_500_000).Replace(',', '.'));
        // 2×10^15 bytes stays in TB rather than moving to a larger unit.
        Assert.Equal("2000 TB", Text.Bytes(2_000_000_000_000_000).Replace(',', '.'));
    }
}
