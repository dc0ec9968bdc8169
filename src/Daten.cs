/*
 * Holds the program's whole saved state as plain classes that System.Text.Json writes to one file
 * in the user's application data folder. Daten is the root: Laden reads it, or falls back to fresh
 * defaults, and Sichern writes all of it back at once. Presets store sizes only by Id string, and
 * GroesseVon, Aktiv and ZielText turn those ids back into objects and labels. Mode fields such as
 * Grenze, Ziel or Originale are plain strings matched against fixed values, and unknown values
 * fall to each switch's default case.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace IMAGEsize;

/// <summary>Eigenschaften einer Größe in Pixeln.</summary>
public class Groesse
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    /// <summary>
    /// Selects the rule in Regel; "voll" means no pixel limit.
    /// </summary>
    public string Grenze { get; set; } = "voll";
    public int Px { get; set; }
    /// <summary>
    /// Second limit, used only by the default case of Regel; when null, Px is reused, so Px 1000
    /// with no Px2 reads "höchstens 1000 × 1000 px".
    /// </summary>
    public int? Px2 { get; set; }
    public bool An { get; set; } = true;
    public bool Eingebaut { get; set; }

    /// <summary>
    /// Derived display text, kept out of the file by JsonIgnore; any Grenze other than the five
    /// named values is treated as a width-by-height box.
    /// </summary>
    [JsonIgnore]
    public string Regel => Grenze switch
    {
        "voll" => "nur die Datei wird kleiner",
        "breite" => $"{Px} px breit",
        "hoehe" => $"{Px} px hoch",
        "lange_kante" => $"lange Kante {Px} px",
        "kurze_kante" => $"kurze Kante {Px} px",
        _ => $"höchstens {Px} × {Px2 ?? Px} px"
    };

    /// <summary>
    /// Built-in sizes get fixed readable Ids instead of GUIDs, so presets can name them in advance,
    /// as the third standard preset does.
    /// </summary>
    public static List<Groesse> Eingebaute() =>
    [
        new() { Id = "voll", Name = "Volle Größe", Grenze = "voll", Eingebaut = true },
        new() { Id = "instagram", Name = "Instagram", Grenze = "breite", Px = 1080, Eingebaut = true },
        new() { Id = "facebook", Name = "Facebook", Grenze = "lange_kante", Px = 2048, Eingebaut = true },
        new() { Id = "x", Name = "X", Grenze = "lange_kante", Px = 4096, Eingebaut = true },
        new() { Id = "bluesky", Name = "Bluesky", Grenze = "lange_kante", Px = 4000, Eingebaut = true },
        new() { Id = "pinterest", Name = "Pinterest", Grenze = "breite", Px = 1000, Eingebaut = true },
        new() { Id = "linkedin", Name = "LinkedIn", Grenze = "breite", Px = 1200, Eingebaut = true }
    ];
}

/// <summary>Eine benannte Vorgabe: welche Größen, wohin.</summary>
public class Vorgabe
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    /// <summary>
    /// Ids of Groesse entries, not the entries themselves; ids with no matching size are skipped
    /// wherever they are resolved.
    /// </summary>
    public List<string> Groessen { get; set; } = [];
    /// <summary>
    /// ZielText treats every value other than "ordner" and "ersetzen" as the folder next to the
    /// photos.
    /// </summary>
    public string Ziel { get; set; } = "daneben";
    /// <summary>
    /// Read only when Ziel is "ordner"; null there means no folder has been picked yet.
    /// </summary>
    public string? Ordner { get; set; }
    public string Originale { get; set; } = "papierkorb";
    public string Metadaten { get; set; } = "alle";
    public string NameErgaenzen { get; set; } = "";
    public string CopyrightErgaenzen { get; set; } = "";
    public string Dateidatum { get; set; } = "original";
    public string Umbenennen { get; set; } = "keine";
    public string UmbenennenText { get; set; } = "";
    public bool Wasserzeichen { get; set; }

    /// <summary>
    /// Returns Name, so a preset shows by its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;

    public static List<Vorgabe> Standard() =>
    [
        new() { Name = "Kleinere Kopien" },
        new() { Name = "Originale ersetzen", Ziel = "ersetzen" },
        new() { Name = "Web und Social Media", Groessen = ["instagram", "facebook"] }
    ];
}

public class Wasserzeichen
{
    public string Text { get; set; } = "";
    public string? Logo { get; set; }
    public bool Weiss { get; set; } = true;
    public double Deckkraft { get; set; } = 0.6;
    public string Stelle { get; set; } = "unten_rechts";
    public double Groesse { get; set; } = 4;
    /// <summary>
    /// True only when the text is blank or whitespace and there is no logo; AuftragJson then leaves
    /// the watermark out even if the preset asks for one.
    /// </summary>
    [JsonIgnore] public bool Leer => string.IsNullOrWhiteSpace(Text) && string.IsNullOrEmpty(Logo);
}

public class Einstellungen
{
    public bool Heic { get; set; } = true;
    public bool InhaltsnachweisBehalten { get; set; } = true;
    public bool VorErsetzenFragen { get; set; } = true;
    public bool OrdnerOeffnen { get; set; }
}

public class Sitzung
{
    public DateTime Datum { get; set; }
    public string Vorgabe { get; set; } = "";
    public int Kleiner { get; set; }
    public int Unveraendert { get; set; }
    public int Fehler { get; set; }
    public long Vorher { get; set; }
    public long Nachher { get; set; }
}

public class Ueberwacht
{
    public string? Ordner { get; set; }
    public string Vorgabe { get; set; } = "";
    public bool An { get; set; }
    public List<string> Bekannt { get; set; } = [];
}

/// <summary>Alles wird in einer Datei gehalten, nicht in einer Datenbank.</summary>
public class Daten
{
    /// <summary>
    /// When the file lacks a property, the deserializer keeps the value set here, so older files
    /// still get the built-in sizes and presets.
    /// </summary>
    public List<Groesse> Groessen { get; set; } = Groesse.Eingebaute();
    public List<Vorgabe> Vorgaben { get; set; } = Vorgabe.Standard();
    public string? AktiveVorgabe { get; set; }
    public Wasserzeichen Wasserzeichen { get; set; } = new();
    public Einstellungen Einstellungen { get; set; } = new();
    public long GesamtGespart { get; set; }
    public List<Sitzung> Verlauf { get; set; } = [];
    public Ueberwacht Ueberwacht { get; set; } = new();

    /// <summary>
    /// Resolves to the IMAGEsize folder under the roaming application data folder, recomputed on
    /// each access.
    /// </summary>
    static string Datei => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IMAGEsize", "daten.json");

    public static Daten Laden()
    {
        try
        {
            // A missing file or invalid JSON lands in the empty catch; a null result or one
            // without presets also gives fresh defaults, because Aktiv relies on at least one
            // preset.
            var d = JsonSerializer.Deserialize<Daten>(File.ReadAllText(Datei));
            if (d is { Vorgaben.Count: > 0 }) return d;
        }
        catch { }
        return new Daten();
    }

    public void Sichern()
    {
        // File.WriteAllText does not create folders, so the folder must exist before the first
        // save; the whole file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Falls back to the first preset when AktiveVorgabe is null or matches no Id; an empty list
    /// would throw here.
    /// </summary>
    public Vorgabe Aktiv => Vorgaben.FirstOrDefault(v => v.Id == AktiveVorgabe) ?? Vorgaben[0];

    public Groesse? GroesseVon(string id) => Groessen.FirstOrDefault(g => g.Id == id);

    public string ZielText(Vorgabe v)
    {
        // Size names joined with commas; ids with no matching size are dropped silently.
        var teile = string.Join(", ", v.Groessen.Select(GroesseVon).Where(x => x != null).Select(x => x!.Name));
        string ziel = v.Ziel switch
        {
            "ordner" => v.Ordner is null ? "Ordner noch nicht gewählt" : $"„{Path.GetFileName(v.Ordner)}“",
            "ersetzen" => v.Originale == "papierkorb" ? "ersetzt die Originale (Originale in den Papierkorb)" : "ersetzt die Originale (Originale werden gelöscht)",
            _ => "Ordner „IMAGEsize“ neben den Fotos"
        };
        // For example a preset with Ziel "ordner" and no Ordner, whose only size is "voll", gives
        // "Volle Größe · Ordner noch nicht gewählt".
        return $"{teile} · {ziel}";
    }
}
