/*
 * Drives an external core program as a child process and exchanges JSON with it. Json runs a
 * command and parses its whole output as one object, while Auftrag sends a job on standard input
 * and hands the running process back to the caller. AuftragJson builds that job from the saved
 * data and a preset. HeicUmwandeln runs before it, converting HEIC and HEIF files to temporary
 * JPEGs whose paths go into the job as the "ersatz" map.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace IMAGEsize;

/// <summary>Ansprache des Programms mit dem Kern.</summary>
public static class Kern
{
    /// <summary>
    /// The IMAGESIZE_KERN environment variable overrides the path; otherwise the executable is
    /// expected next to the program.
    /// </summary>
    public static string Pfad => Environment.GetEnvironmentVariable("IMAGESIZE_KERN")
        ?? Path.Combine(AppContext.BaseDirectory, "imagesize-kern.exe");

    static ProcessStartInfo Start(params string[] args)
    {
        // Redirecting streams requires UseShellExecute to be false; output is decoded as UTF-8 to
        // match the JSON text.
        var info = new ProcessStartInfo(Pfad)
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument on its own, so paths with spaces need no extra
        // quoting.
        foreach (var a in args) info.ArgumentList.Add(a);
        info.StandardOutputEncoding = System.Text.Encoding.UTF8;
        return info;
    }

    public static async Task<JsonObject> Json(params string[] args)
    {
        try
        {
            using var p = Process.Start(Start(args))!;
            // Closing input at once tells the core that no data follows.
            p.StandardInput.Close();
            // Output is read to the end before waiting for exit, so a full pipe cannot block the
            // child.
            var text = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // A missing program, empty or invalid output, or a JSON array all end in an empty
            // object, so callers cannot tell a failure from an empty answer.
            return JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
        }
        catch { return new JsonObject(); }
    }

    public static Process Auftrag(JsonObject auftrag)
    {
        // "-" makes the core read the job from input; unlike Json nothing is caught here, and the
        // caller owns the process and its redirected output.
        var p = Process.Start(Start("auftrag", "-"))!;
        p.StandardInput.Write(auftrag.ToJsonString());
        p.StandardInput.Close();
        return p;
    }

    public static JsonObject AuftragJson(Daten d, Vorgabe v, IEnumerable<string> quellen, Dictionary<string, string> ersatz)
    {
        var groessen = new JsonArray();
        // Unknown size ids are dropped by OfType, and only the first five resolved sizes are sent.
        foreach (var g in v.Groessen.Select(d.GroesseVon).OfType<Groesse>().Take(5))
        {
            var o = new JsonObject { ["name"] = g.Name, ["grenze"] = g.Grenze, ["px"] = g.Px };
            if (g.Px2 is { } px2) o["px2"] = px2;
            groessen.Add(o);
        }
        // With no usable size the job still gets one full-size entry, so the core never receives
        // an empty list.
        if (groessen.Count == 0) groessen.Add(new JsonObject { ["name"] = "Volle Größe", ["grenze"] = "voll" });

        var meta = new JsonObject { ["art"] = v.Metadaten };
        if (v.NameErgaenzen != "") meta["name"] = v.NameErgaenzen;
        if (v.CopyrightErgaenzen != "") meta["copyright"] = v.CopyrightErgaenzen;

        var ziel = new JsonObject { ["art"] = v.Ziel, ["originale"] = v.Originale };
        if (v.Ziel == "ordner" && v.Ordner != null) ziel["ordner"] = v.Ordner;

        // "ersatz" maps each original path to its converted JPEG from HeicUmwandeln.
        var auftrag = new JsonObject
        {
            ["quellen"] = new JsonArray(quellen.Select(q => (JsonNode?)JsonValue.Create(q)).ToArray()),
            ["ziel"] = ziel,
            ["groessen"] = groessen,
            ["metadaten"] = meta,
            ["dateidatum"] = v.Dateidatum,
            ["umbenennen"] = v.Umbenennen,
            ["umbenennen_text"] = v.UmbenennenText,
            ["inhaltsnachweis"] = d.Einstellungen.InhaltsnachweisBehalten ? "behalten" : "optimieren",
            ["ersatz"] = new JsonObject(ersatz.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)))
        };

        var w = d.Wasserzeichen;
        // Sent only when the preset enables it and there is text or a logo.
        if (v.Wasserzeichen && !w.Leer)
        {
            var wz = new JsonObject
            {
                ["text"] = w.Text, ["weiss"] = w.Weiss, ["deckkraft"] = w.Deckkraft,
                ["stelle"] = w.Stelle, ["groesse"] = w.Groesse
            };
            if (!string.IsNullOrEmpty(w.Logo)) wz["logo"] = w.Logo;
            auftrag["wasserzeichen"] = wz;
        }
        return auftrag;
    }

    /// <summary>HEIC/HEIF werden vorher an Bord in Qualität 100 umgewandelt.</summary>
    public static Dictionary<string, string> HeicUmwandeln(IEnumerable<string> quellen)
    {
        var ersatz = new Dictionary<string, string>();
        // Folders are expanded recursively; files are picked by extension, ignoring case.
        foreach (var datei in quellen.SelectMany(q => Directory.Exists(q) ? Directory.EnumerateFiles(q, "*", SearchOption.AllDirectories) : [q])
                                     .Where(f => f.EndsWith(".heic", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".heif", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var s = File.OpenRead(datei);
                // Only the first frame is used; a file the decoder cannot read ends in the outer
                // catch and gets no entry.
                var frame = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                var enc = new JpegBitmapEncoder { QualityLevel = 100 };
                BitmapMetadata? meta = null;
                try { meta = frame.Metadata as BitmapMetadata; } catch { }
                // If the frame cannot be built with the copied metadata, it is rebuilt without
                // any.
                try { enc.Frames.Add(BitmapFrame.Create(frame, null, meta?.Clone(), null)); }
                catch { enc.Frames.Clear(); enc.Frames.Add(BitmapFrame.Create(frame)); }
                // Each file gets its own temporary folder, so files with the same name from
                // different folders cannot overwrite each other.
                var zieldir = Path.Combine(Path.GetTempPath(), "imagesize-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(zieldir);
                var ziel = Path.Combine(zieldir, Path.GetFileNameWithoutExtension(datei) + ".jpg");
                using (var outstream = File.Create(ziel)) enc.Save(outstream);
                ersatz[datei] = ziel;
            }
            catch { }
        }
        return ersatz;
    }
}
