using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ImageMagick;
using ImageMagick.Drawing;

namespace IMAGEsize.Rechenkern;

/// <summary>Die Bildarbeit mit Magick.NET: Größe, Metadaten, Wasserzeichen, Content Credentials.</summary>
static class Bild
{
    /// <summary>
    /// The factor that brings the picture within the size's limit. It is at most 1, so nothing is
    /// enlarged, and one factor serves both edges, so nothing is cropped.
    /// </summary>
    public static double Faktor(JsonNode g, uint breite, uint hoehe)
    {
        double px = g["px"]?.GetValue<double>() ?? 0;
        double f = g["grenze"]?.GetValue<string>() switch
        {
            "breite" => px / breite,
            "hoehe" => px / hoehe,
            "lange_kante" => px / Math.Max(breite, hoehe),
            "kurze_kante" => px / Math.Min(breite, hoehe),
            "beide_kanten" => Math.Min(px / breite, (g["px2"]?.GetValue<double>() ?? px) / hoehe),
            _ => 1
        };
        return Math.Min(1, f);
    }

    public static void Metadaten(IMagickImage<byte> bild, JsonNode? meta)
    {
        string art = meta?["art"]?.GetValue<string>() ?? "alle";
        IExifProfile exif = bild.GetExifProfile() ?? new ExifProfile();
        if (art == "nur_copyright")
        {
            // The pixels are upright already (AutoOrient), and the colour profile "icc" stays.
            ExifProfile nur = new();
            if (exif.GetValue(ExifTag.Copyright) is { } c) nur.SetValue(ExifTag.Copyright, c.Value);
            if (exif.GetValue(ExifTag.Artist) is { } k) nur.SetValue(ExifTag.Artist, k.Value);
            nur.SetValue(ExifTag.Orientation, (ushort)1);
            foreach (string name in bild.ProfileNames.Where(n => n != "icc").ToList())
                bild.RemoveProfile(name);
            exif = nur;
        }
        else if (art is "ohne_ort" or "ohne_ort_kamera")
        {
            // Writing only these IFDs leaves out the GPS IFD.
            exif.AllowedIfds = ExifIfds.Ifd0 | ExifIfds.Exif;
            exif.Rewrite();
            XmpOhne(bild, @"exif:GPS\w+");
            if (art == "ohne_ort_kamera")
            {
                foreach (ExifTag tag in new ExifTag[] { ExifTag.Make, ExifTag.Model, ExifTag.SerialNumber, ExifTag.LensMake, ExifTag.LensModel, ExifTag.LensSerialNumber, ExifTag.MakerNote })
                    exif.RemoveValue(tag);
                XmpOhne(bild, @"tiff:Make|tiff:Model|aux:SerialNumber|aux:Lens\w*|exifEX:Lens\w+|exifEX:BodySerialNumber");
            }
        }
        string jahr = DateTime.Now.Year.ToString();
        if (meta?["name"]?.GetValue<string>() is { } artist && string.IsNullOrEmpty(exif.GetValue(ExifTag.Artist)?.Value))
            exif.SetValue(ExifTag.Artist, artist.Replace("{jahr}", jahr));
        if (meta?["copyright"]?.GetValue<string>() is { } copyright && string.IsNullOrEmpty(exif.GetValue(ExifTag.Copyright)?.Value))
            exif.SetValue(ExifTag.Copyright, copyright.Replace("{jahr}", jahr));
        if (exif.Values.Any())
            bild.SetProfile(exif);
    }

    /// <summary>Removes the XMP properties whose names match, as attributes and as elements.</summary>
    static void XmpOhne(IMagickImage<byte> bild, string namen)
    {
        if (bild.GetXmpProfile() is not { } xmp)
            return;
        string text = Regex.Replace(Encoding.UTF8.GetString(xmp.ToByteArray()),
            $@"\s(?:{namen})=""[^""]*""|<({namen})\b[^>]*?(?:/>|>.*?</\1>)", "", RegexOptions.Singleline);
        bild.SetProfile(new XmpProfile(Encoding.UTF8.GetBytes(text)));
    }

    static readonly string? Schrift = MagickNET.FontFamilies.FirstOrDefault(f => f is "Arial" or "Segoe UI" or "DejaVu Sans")
        ?? MagickNET.FontFamilies.FirstOrDefault();

    public static void Wasserzeichen(IMagickImage<byte> bild, JsonNode wz)
    {
        double hoehe = Math.Max(1, Math.Min(bild.Width, bild.Height) * (wz["groesse"]?.GetValue<double>() ?? 4) / 100);
        double deckkraft = wz["deckkraft"]?.GetValue<double>() ?? 0.6;
        string stelle = wz["stelle"]?.GetValue<string>() ?? "unten_rechts";
        Gravity stelleG = stelle switch
        {
            "oben_links" => Gravity.Northwest, "oben" => Gravity.North, "oben_rechts" => Gravity.Northeast,
            "links" => Gravity.West, "mitte" => Gravity.Center, "rechts" => Gravity.East,
            "unten_links" => Gravity.Southwest, "unten" => Gravity.South, _ => Gravity.Southeast
        };
        // A margin of half the height toward the edges the place touches, none toward the middle.
        int rand = (int)(hoehe / 2);
        int x = stelle.Contains("links") || stelle.Contains("rechts") ? rand : 0;
        int y = stelle.StartsWith("oben") || stelle.StartsWith("unten") ? rand : 0;
        if (wz["text"]?.GetValue<string>() is { } text && !string.IsNullOrWhiteSpace(text))
        {
            byte farbe = wz["weiss"]?.GetValue<bool>() == false ? (byte)0 : (byte)255;
            Drawables zeichnen = new();
            if (Schrift != null)
                zeichnen.Font(Schrift);
            zeichnen.FontPointSize(hoehe).FillColor(new MagickColor(farbe, farbe, farbe, (byte)Math.Round(deckkraft * 255)))
                .Gravity(stelleG).Text(x, y, text).Draw(bild);
        }
        if (wz["logo"]?.GetValue<string>() is { } pfad)
        {
            using MagickImage logo = new(pfad);
            logo.Resize(0, (uint)hoehe);
            logo.Alpha(AlphaAction.Set);
            logo.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, deckkraft);
            bild.Composite(logo, stelleG, x, y, CompositeOperator.Over);
        }
    }

    /// <summary>True when a JPEG carries a C2PA manifest, which is kept in APP11 segments.</summary>
    public static bool Inhaltsnachweis(byte[] d)
    {
        // Walks the segments up to the start of the image data (SOS).
        for (int i = 2; i + 4 <= d.Length && d[i] == 0xFF && d[i + 1] != 0xDA; i += 2 + (d[i + 2] << 8 | d[i + 3]))
            if (d[i + 1] == 0xEB && d.AsSpan(i + 4, Math.Min((d[i + 2] << 8 | d[i + 3]) - 2, d.Length - i - 4)).IndexOf("c2pa"u8) >= 0)
                return true;
        return false;
    }
}
