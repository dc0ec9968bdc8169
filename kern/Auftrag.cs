/*
 * Reads a JSON order, expands its sources into JPEG and HEIC paths, and writes one JPEG per photo
 * and size, reporting each outcome as a JSON line through Programm.Melden. Ausfuehren builds the
 * order and reports a start event with the total. It then calls Foto for each photo in turn; if
 * building the order fails, a single fehler event is reported instead. Foto decodes the picture
 * once. For each size it then either reports an existing target, keeps the original bytes, or
 * resizes a clone, applies metadata and watermark and writes it through a temporary file. In
 * replace mode the original is removed, to the trash or by deletion, only after a new file has
 * been written.
 */
using System.Text.Json.Nodes;
using ImageMagick;

namespace IMAGEsize.Rechenkern;

/// <summary>Ein Auftrag, wie Kern.AuftragJson ihn schreibt: Fotos in den Größen einer Vorgabe.</summary>
sealed class Auftrag
{
    /// <summary>
    /// Extensions are compared after ToLowerInvariant, so IMG.JPG passes. Any other file, whether
    /// found in a folder or named directly, is dropped.
    /// </summary>
    static readonly string[] Endungen = [".jpg", ".jpeg", ".jpe", ".jfif", ".heic", ".heif"];

    readonly JsonNode a;
    /// <summary>
    /// Distinct compares path strings exactly, so a file listed directly and found again through
    /// its folder is processed once only when both spellings match.
    /// </summary>
    readonly List<string> fotos;
    readonly JsonArray groessen;
    readonly string art;
    /// <summary>
    /// Set only when art is ordner; otherwise it stays null and is never read.
    /// </summary>
    readonly string? ordner;

    /// <summary>Throws when the order lacks what the work needs.</summary>
    Auftrag(JsonNode a)
    {
        this.a = a;
        // Missing quellen, groessen or ziel.art throw through the null-forgiving indexers, and
        // ToList forces folder enumeration here. Either way Ausfuehren reports the order as
        // unreadable before any photo is touched. A source that is not a folder passes through
        // unchecked and fails later in Foto.
        fotos = a["quellen"]!.AsArray().SelectMany(q => Fotos(q!.GetValue<string>()))
            .Where(f => Endungen.Contains(Path.GetExtension(f).ToLowerInvariant())).Distinct().ToList();
        groessen = a["groessen"]!.AsArray();
        art = a["ziel"]!["art"]!.GetValue<string>();
        if (art == "ordner")
            ordner = a["ziel"]!["ordner"]!.GetValue<string>();
    }

    public static void Ausfuehren(string text)
    {
        Auftrag auftrag;
        try
        {
            auftrag = new(JsonNode.Parse(text)!);
        }
        catch (Exception e)
        {
            Programm.Melden(new() { ["ereignis"] = "fehler", ["grund"] = "Der Auftrag ist nicht lesbar: " + e.Message });
            return;
        }
        // The total counts photos after filtering and deduplication, and nr counts from 1, so the
        // last photo reports nr equal to gesamt.
        Programm.Melden(new() { ["ereignis"] = "start", ["gesamt"] = auftrag.fotos.Count });
        for (int i = 0; i < auftrag.fotos.Count; i++)
            auftrag.Foto(auftrag.fotos[i], i + 1);
    }

    /// <summary>Folders are searched recursively, skipping folders named IMAGEsize.</summary>
    static IEnumerable<string> Fotos(string quelle) => Directory.Exists(quelle)
        ? Directory.EnumerateFiles(quelle).Order().Concat(Directory.EnumerateDirectories(quelle).Order()
            .Where(o => Path.GetFileName(o) != "IMAGEsize").SelectMany(Fotos))
        : [quelle];

    /// <summary>
    /// Absent optional settings read as an empty string, so a comparison such as == "behalten" is
    /// simply false instead of throwing.
    /// </summary>
    string Wert(string name) => a[name]?.GetValue<string>() ?? "";

    void Foto(string quelle, int nr)
    {
        // neu records that some size was written as a new file; weg records that the original is
        // already gone, so it is removed at most once.
        bool ersetzen = art == "ersetzen", neu = false, weg = false;
        long vorher = 0;
        byte[] daten = [];
        IMagickImage<byte>? bild = null;
        string? lesefehler = null;
        DateTime zeit = default;
        try
        {
            // Length and write time come from the source path even when the bytes are read from a
            // replacement file.
            vorher = new FileInfo(quelle).Length;
            zeit = File.GetLastWriteTimeUtc(quelle);
            // A HEIC converted by the window is read in its place.
            daten = File.ReadAllBytes(a["ersatz"]?[quelle]?.GetValue<string>() ?? quelle);
            bild = new MagickImage(daten);
            // Upright pixels, so width and height mean what the viewer sees.
            bild.AutoOrient();
        }
        catch (Exception e)
        {
            // The read error is not reported here; it is rethrown for each size below, so every
            // size gets its own fehler event with this reason.
            lesefehler = "Nicht lesbar: " + e.Message;
        }
        // If reading failed, daten is empty and the segment walk finds nothing, so nachweis is
        // false.
        bool nachweis = Wert("inhaltsnachweis") == "behalten" && Bild.Inhaltsnachweis(daten);
        JsonNode? wasserzeichen = a["wasserzeichen"];
        foreach (JsonNode? g in groessen)
        {
            string name = g!["name"]!.GetValue<string>();
            bool voll = g["grenze"]?.GetValue<string>() == "voll";
            // A full-size entry keeps the plain name, so a.jpg targets a.jpg; any other size adds
            // a suffix, so size Web gives a-Web.jpg.
            string ziel = Ziel(quelle, voll ? "" : "-" + name);
            // Because Ziel always ends in .jpg, a replaced a.jpg at full size can be its own
            // target, while a.jpeg gets a new a.jpg beside it.
            bool selbst = ersetzen && Gleich(ziel, quelle);
            string status;
            string? grund;
            long nachher = 0;
            try
            {
                if (bild == null)
                    throw new IOException(lesefehler);
                // An existing file other than the source is never overwritten; its length is
                // reported as nachher.
                if (File.Exists(ziel) && !selbst)
                {
                    (status, grund, nachher) = ("vorhanden", "Am Ziel liegt schon eine Datei.", new FileInfo(ziel).Length);
                }
                else if (nachweis)
                {
                    (status, grund, nachher) = ("unveraendert", "Content Credentials bleiben erhalten.", Behalten(daten, ziel, selbst, zeit));
                }
                else
                {
                    using IMagickImage<byte> kopie = bild.Clone();
                    // With a long-edge limit of 1080 px, a 1600 × 1200 picture gets f = 0.675 and
                    // becomes 1080 × 810.
                    double f = Bild.Faktor(g, kopie.Width, kopie.Height);
                    if (f < 1)
                        kopie.Resize(new MagickGeometry((uint)Math.Max(1, Math.Round(kopie.Width * f)), (uint)Math.Max(1, Math.Round(kopie.Height * f))) { IgnoreAspectRatio = true });
                    Bild.Metadaten(kopie, a["metadaten"]);
                    // Full-size outputs never get a watermark, so they can fall into the
                    // not-smaller case below.
                    bool gezeichnet = !voll && wasserzeichen != null;
                    if (gezeichnet)
                        Bild.Wasserzeichen(kopie, wasserzeichen!);
                    kopie.Quality = 85;
                    byte[] ergebnis = kopie.ToByteArray(MagickFormat.Jpeg);
                    // At the same pixels without a watermark, a JPEG that does not get smaller stays as it is.
                    if (f >= 1 && !gezeichnet && daten is [0xFF, 0xD8, ..] && ergebnis.Length >= daten.Length)
                    {
                        (status, grund, nachher) = ("unveraendert", "Nicht kleiner als das Original.", Behalten(daten, ziel, selbst, zeit));
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
                        // Writing ziel.tmp first leaves the existing target and the original
                        // untouched if encoding output cannot be written.
                        File.WriteAllBytes(ziel + ".tmp", ergebnis);
                        // The original makes room only once the new file is complete.
                        if (selbst && !weg)
                        {
                            Wegraeumen(quelle);
                            weg = true;
                        }
                        // Overwrite is allowed because in replace mode the original was just
                        // removed from this very path.
                        File.Move(ziel + ".tmp", ziel, true);
                        Datum(ziel, zeit);
                        (status, grund, nachher, neu) = ("kleiner", null, ergebnis.Length, true);
                    }
                }
            }
            catch (Exception e)
            {
                (status, grund) = ("fehler", e.Message);
            }
            // vorher stays 0 when the source could not even be measured, and nachher stays 0 after
            // any failure.
            JsonObject ereignis = new()
            {
                ["ereignis"] = "datei", ["quelle"] = quelle, ["ziel"] = ziel, ["groesse"] = name,
                ["status"] = status, ["vorher"] = vorher, ["nachher"] = nachher, ["nr"] = nr
            };
            if (grund != null)
                ereignis["grund"] = grund;
            Programm.Melden(ereignis);
        }
        // The decoded picture is released only after every size has used it.
        bild?.Dispose();
        // Only a photo that got a new file loses its original.
        if (ersetzen && neu && !weg)
            try { Wegraeumen(quelle); } catch { }
    }

    /// <summary>
    /// For source /f/a.jpg with zusatz -Web, renaming nach with text _x, the result is
    /// /f/IMAGEsize/a-Web_x.jpg by default, /f/a-Web_x.jpg when replacing, and the chosen folder
    /// for ordner.
    /// </summary>
    string Ziel(string quelle, string zusatz)
    {
        string dir = Path.GetDirectoryName(quelle) ?? "";
        string name = Path.GetFileNameWithoutExtension(quelle) + zusatz;
        string text = Wert("umbenennen_text");
        name = Wert("umbenennen") switch { "vor" => text + name, "nach" => name + text, _ => name };
        return Path.Combine(art switch { "ordner" => ordner!, "ersetzen" => dir, _ => Path.Combine(dir, "IMAGEsize") }, name + ".jpg");
    }

    /// <summary>
    /// Full paths are compared, so relative and absolute spellings of one file match. The
    /// comparison ignores case on Windows and is exact elsewhere.
    /// </summary>
    static bool Gleich(string x, string y) => string.Equals(Path.GetFullPath(x), Path.GetFullPath(y),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>The original's bytes, copied to the target unless the target is the original itself.</summary>
    long Behalten(byte[] daten, string ziel, bool selbst, DateTime zeit)
    {
        // When the target is the source, nothing is written and the file keeps its bytes and date;
        // the length is returned either way.
        if (!selbst)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
            File.WriteAllBytes(ziel, daten);
            Datum(ziel, zeit);
        }
        return daten.Length;
    }

    void Datum(string ziel, DateTime zeit)
    {
        if (Wert("dateidatum") == "original")
            File.SetLastWriteTimeUtc(ziel, zeit);
    }

    /// <summary>
    /// Only ziel.originale equal to papierkorb sends the file to the trash; any other value, or
    /// none, deletes it.
    /// </summary>
    void Wegraeumen(string quelle)
    {
        if (a["ziel"]?["originale"]?.GetValue<string>() == "papierkorb")
            Papierkorb.Hinein(quelle);
        else
            File.Delete(quelle);
    }
}
