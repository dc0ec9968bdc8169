/*
 * A result record for one output file, plus byte counts formatted for display.
 */
namespace IMAGEsize;

public record Ergebnis(string Quelle, string Ziel, string Groesse, string Status, string Grund, long Vorher, long Nachher, int Nr);

public static class Text
{
    /// <summary>
    /// Divides by 1000 per unit up to TB; 1536000 gives "1.5 MB", under 1000 gives exact bytes.
    /// </summary>
    public static string Bytes(long b)
    {
        string[] einheiten = ["Bytes", "KB", "MB", "GB", "TB"];
        double wert = b;
        int i = 0;
        while (wert >= 1000 && i < einheiten.Length - 1) { wert /= 1000; i++; }
        return i == 0 ? $"{b} Bytes" : $"{wert:0.#} {einheiten[i]}";
    }
}
