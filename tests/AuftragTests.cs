/*
 * Runs the built core as a separate process on orders from Kern.AuftragJson, then checks its JSON
 * event lines and the files it writes. xUnit builds the class once per test, so each test gets its
 * own temporary folder and a fresh Daten. The folder is handed to KernUmgebung.Setzen and deleted
 * again in Dispose. The Kern collection keeps these tests from running in parallel with others in
 * that collection. With a readable order the first event is start, followed by one event per photo
 * and size, which is why tests index from 1.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using ImageMagick;

namespace IMAGEsize.Tests;

/// <summary>Orders from Kern.AuftragJson, run by the built core as the window runs it.</summary>
[Collection("Kern")]
public sealed class AuftragTests : IDisposable
{
    readonly string ordner = Directory.CreateTempSubdirectory("imagesize-test").FullName;
    readonly Daten d = new();

    public AuftragTests() => KernUmgebung.Setzen(ordner);

    public void Dispose() => Directory.Delete(ordner, true);

    /// <summary>
    /// The picture is written as JPEG at the given quality and then disposed, so callers hand it
    /// over; the path is returned.
    /// </summary>
    string Foto(string name, MagickImage bild, uint qualitaet = 98)
    {
        string pfad = Path.Combine(ordner, "fotos", name);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        bild.Quality = qualitaet;
        bild.Write(pfad, MagickFormat.Jpeg);
        bild.Dispose();
        return pfad;
    }

    /// <summary>
    /// The plasma pseudo-image gives noisy content, which keeps JPEG sizes meaningful.
    /// </summary>
    static MagickImage Plasma(uint breite, uint hoehe) => new("plasma:", breite, hoehe);

    /// <summary>
    /// Reading stdout to its end before WaitForExit keeps the core from blocking on a full pipe.
    /// </summary>
    static List<JsonObject> Laufen(JsonObject auftrag)
    {
        using Process p = Kern.Auftrag(auftrag);
        List<JsonObject> ereignisse = [];
        while (p.StandardOutput.ReadLine() is { } zeile)
            ereignisse.Add(JsonNode.Parse(zeile)!.AsObject());
        p.WaitForExit();
        return ereignisse;
    }

    static string S(JsonObject e, string name) => e[name]!.GetValue<string>();

    static (uint, uint) Masse(string pfad)
    {
        using MagickImage b = new(pfad);
        return (b.Width, b.Height);
    }

    [Fact]
    public void VorgabeMachtFotosKleiner()
    {
        string a = Foto("a.jpg", Plasma(1600, 1200));
        d.AktiveVorgabe = d.Vorgaben.Single(v => v.Name == "Web und Social Media").Id;

        // Passing the folder checks that sources are expanded. Both sizes must shrink in bytes:
        // Instagram to 1080 × 810, while Facebook keeps 1600 × 1200 but is re-encoded at quality
        // 85 instead of 98.
        List<JsonObject> e = Laufen(Kern.AuftragJson(d, d.Aktiv, [Path.GetDirectoryName(a)!], []));

        Assert.Equal("start", S(e[0], "ereignis"));
        Assert.Equal(1, e[0]["gesamt"]!.GetValue<int>());
        Assert.Equal(["Instagram", "Facebook"], e.Skip(1).Select(x => S(x, "groesse")));
        Assert.All(e.Skip(1), x => Assert.Equal("kleiner", S(x, "status")));
        Assert.All(e.Skip(1), x => Assert.True(x["nachher"]!.GetValue<long>() < x["vorher"]!.GetValue<long>()));
        string neben = Path.Combine(ordner, "fotos", "IMAGEsize");
        Assert.Equal((1080u, 810u), Masse(Path.Combine(neben, "a-Instagram.jpg")));
        Assert.Equal((1600u, 1200u), Masse(Path.Combine(neben, "a-Facebook.jpg")));
        Assert.Equal(File.GetLastWriteTimeUtc(a), File.GetLastWriteTimeUtc(Path.Combine(neben, "a-Instagram.jpg")));
    }

    [Fact]
    public void GroessenBegrenzenAufrechtUndVergroessernNie()
    {
        // Stored 800 × 600 and turned by EXIF, so the picture stands 600 × 800.
        MagickImage hoch = Plasma(800, 600);
        ExifProfile exif = new();
        exif.SetValue(ExifTag.Orientation, (ushort)6);
        hoch.SetProfile(exif);
        hoch.Orientation = Orientation.RightTop;
        string a = Foto("a.jpg", hoch);
        Groesse[] g =
        [
            new() { Name = "B", Grenze = "breite", Px = 300 }, new() { Name = "H", Grenze = "hoehe", Px = 200 },
            new() { Name = "K", Grenze = "kurze_kante", Px = 450 },
            new() { Name = "BK", Grenze = "beide_kanten", Px = 500, Px2 = 500 },
            new() { Name = "L", Grenze = "lange_kante", Px = 5000 },
        ];
        d.Groessen.AddRange(g);

        List<JsonObject> e = Laufen(Kern.AuftragJson(d, new Vorgabe { Groessen = g.Select(x => x.Id).ToList() }, [a], []));

        // Upright 600 × 800: breite 300 gives 0.5, so 300 × 400; hoehe 200 gives 0.25, so 150 ×
        // 200; kurze_kante 450/600 gives 0.75, so 450 × 600; beide_kanten takes min(500/600,
        // 500/800) = 0.625, so 375 × 500; and 5000/800 is clamped to 1, keeping 600 × 800.
        Assert.Equal([(300u, 400u), (150u, 200u), (450u, 600u), (375u, 500u), (600u, 800u)],
            e.Skip(1).Select(x => Masse(S(x, "ziel"))));
    }

    [Fact]
    public void ErsetzenLegtOriginalInDenPapierkorb()
    {
        string a = Foto("a.jpg", Plasma(600, 400));
        byte[] original = File.ReadAllBytes(a);
        Vorgabe ersetzen = d.Vorgaben.Single(v => v.Ziel == "ersetzen");

        // The replace preset targets the same .jpg path, so ziel equals the source and the
        // original must show up unchanged in the trash.
        JsonObject e = Laufen(Kern.AuftragJson(d, ersetzen, [a], []))[1];

        Assert.Equal(("kleiner", a), (S(e, "status"), S(e, "ziel")));
        Assert.True(new FileInfo(a).Length < original.Length);
        // The share/Trash location follows the non-Windows branch of Papierkorb.
        string korb = Path.Combine(ordner, "share", "Trash");
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(korb, "files", "a.jpg")));
        Assert.Contains("Path=" + a, File.ReadAllText(Path.Combine(korb, "info", "a.jpg.trashinfo")));
    }

    [Fact]
    public void NichtKleinerBleibtUndVorhandenesWirdNichtUeberschrieben()
    {
        // At quality 40 a re-encode at 85 is not smaller, so the full-size run copies the original
        // bytes. A second run then finds that copy and reports vorhanden.
        string a = Foto("a.jpg", Plasma(600, 400), qualitaet: 40);
        JsonObject auftrag = Kern.AuftragJson(d, d.Vorgaben[0], [a], []);

        JsonObject erst = Laufen(auftrag)[1];
        JsonObject dann = Laufen(auftrag)[1];

        Assert.Equal(("Volle Größe", "unveraendert"), (S(erst, "groesse"), S(erst, "status")));
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(S(erst, "ziel")));
        Assert.Equal("vorhanden", S(dann, "status"));
    }

    [Fact]
    public void MetadatenOhneOrtUndKameraMitErgaenztemCopyright()
    {
        MagickImage bild = Plasma(300, 200);
        ExifProfile exif = new();
        exif.SetValue(ExifTag.Make, "Kamerahersteller");
        exif.SetValue(ExifTag.SerialNumber, "12345");
        exif.SetValue(ExifTag.GPSLatitudeRef, "N");
        exif.SetValue(ExifTag.Artist, "Fotografin");
        bild.SetProfile(exif);
        string a = Foto("a.jpg", bild);
        Vorgabe v = new() { Metadaten = "ohne_ort_kamera", NameErgaenzen = "Ich", CopyrightErgaenzen = "© {jahr} Ich" };

        JsonObject e = Laufen(Kern.AuftragJson(d, v, [a], []))[1];

        using MagickImage neu = new(S(e, "ziel"));
        IExifProfile n = neu.GetExifProfile()!;
        Assert.Null(n.GetValue(ExifTag.Make));
        Assert.Null(n.GetValue(ExifTag.SerialNumber));
        Assert.Null(n.GetValue(ExifTag.GPSLatitudeRef));
        Assert.Equal("Fotografin", n.GetValue(ExifTag.Artist)!.Value);
        Assert.Equal($"© {DateTime.Now.Year} Ich", n.GetValue(ExifTag.Copyright)!.Value);
    }

    /// <summary>
    /// Counts pixels in the rectangle whose first channel is below 40, meaning dark against the 128
    /// grey background.
    /// </summary>
    static int Dunkle(string pfad, int x0, int y0, int x1, int y1)
    {
        using MagickImage b = new(pfad);
        using IPixelCollection<byte> px = b.GetPixels();
        int n = 0;
        for (int x = x0; x < x1; x++)
            for (int y = y0; y < y1; y++)
                if (px.GetValue(x, y)![0] < 40)
                    n++;
        return n;
    }

    [Fact]
    public void WasserzeichenNurAufVerkleinertenGroessenAnSeinerStelle()
    {
        string a = Foto("a.jpg", new MagickImage(new MagickColor("#808080"), 400, 300));
        Groesse web = new() { Name = "Web", Grenze = "breite", Px = 400 };
        d.Groessen.Add(web);
        d.Wasserzeichen = new() { Text = "XXXX", Weiss = false, Deckkraft = 1, Stelle = "unten_rechts", Groesse = 15 };
        // Web's limit equals the 400 px width, so f is 1, yet the watermark forces a write. Black
        // text at full opacity must appear only in the lower-right quarter, and the full size must
        // stay free of dark pixels.
        Vorgabe v = new() { Groessen = ["voll", web.Id], Wasserzeichen = true };

        List<JsonObject> e = Laufen(Kern.AuftragJson(d, v, [a], []));

        Assert.Equal(0, Dunkle(S(e[1], "ziel"), 0, 0, 400, 300));
        Assert.True(Dunkle(S(e[2], "ziel"), 200, 150, 400, 300) > 100);
        Assert.Equal(0, Dunkle(S(e[2], "ziel"), 0, 0, 200, 150));
    }

    [Fact]
    public void ContentCredentialsBleibenUnveraendert()
    {
        string a = Foto("a.jpg", Plasma(300, 200));
        // A C2PA manifest sits in an APP11 segment right after the start of the JPEG.
        byte[] original = [.. File.ReadAllBytes(a)[..2], 0xFF, 0xEB, 0, 12, .. "JPjumbc2pa"u8, .. File.ReadAllBytes(a)[2..]];
        // The length bytes 0, 12 count their own two bytes plus the ten payload bytes, so the
        // segment walk lands exactly on the original's next marker.
        File.WriteAllBytes(a, original);

        JsonObject e = Laufen(Kern.AuftragJson(d, d.Vorgaben[0], [a], []))[1];

        Assert.Equal("unveraendert", S(e, "status"));
        Assert.Equal(original, File.ReadAllBytes(S(e, "ziel")));
    }

    [Fact]
    public void FehlerWerdenGemeldet()
    {
        string kaputt = Path.Combine(ordner, "kaputt.jpg");
        File.WriteAllText(kaputt, "kein Foto");

        // A file that is not a picture still gets a per-size event, with status fehler and the
        // read failure as its reason.
        JsonObject e = Laufen(Kern.AuftragJson(d, d.Vorgaben[0], [kaputt], []))[1];
        Assert.Equal("fehler", S(e, "status"));
        Assert.StartsWith("Nicht lesbar", S(e, "grund"));

        // An empty order lacks quellen, so construction fails and the only event is fehler, with
        // no start.
        Assert.Equal("fehler", S(Assert.Single(Laufen(new JsonObject())), "ereignis"));
    }
}
