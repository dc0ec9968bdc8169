using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IMAGEsize.Rechenkern;

/// <summary>Was in lizenz.json neben der daten.json des Fensters steht.</summary>
sealed class Lizenzdatei
{
    public DateTime TestBeginn { get; set; }
    public string? Schluessel { get; set; }
    public string? Stand { get; set; }
    public DateTime Bestaetigt { get; set; }
}

/// <summary>
/// Der Lizenzstand: 14 Tage Test ab dem ersten Lauf des Kerns, danach ein Schlüssel, den der
/// Lizenzserver bestätigt, mindestens alle 30 Tage.
/// </summary>
static class Lizenz
{
    const int Testtage = 14;
    const int Bestaetigungstage = 30;

    static string Datei => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolderOption.DoNotVerify), "IMAGEsize", "lizenz.json");

    /// <summary>When set, the environment variable overrides the licence server's address.</summary>
    static string Server => Environment.GetEnvironmentVariable("IMAGESIZE_LIZENZSERVER") ?? "https://lizenzshop.example/lizenz";

    static Lizenzdatei Laden()
    {
        // The first run starts the trial.
        if (!File.Exists(Datei))
        {
            Lizenzdatei neu = new() { TestBeginn = DateTime.UtcNow };
            Sichern(neu);
            return neu;
        }
        // A damaged file starts no new trial.
        Lizenzdatei beschaedigt = new() { TestBeginn = DateTime.MinValue };
        try { return JsonSerializer.Deserialize<Lizenzdatei>(File.ReadAllText(Datei)) ?? beschaedigt; }
        catch { return beschaedigt; }
    }

    static void Sichern(Lizenzdatei l)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllText(Datei, JsonSerializer.Serialize(l));
    }

    static int Tage(Lizenzdatei l) =>
        (int)Math.Clamp(Testtage - Math.Floor((DateTime.UtcNow - l.TestBeginn).TotalDays), 0, Testtage);

    static string Stand(Lizenzdatei l) => l.Schluessel == null
        ? Tage(l) > 0 ? "test" : "test_vorbei"
        : DateTime.UtcNow - l.Bestaetigt > TimeSpan.FromDays(Bestaetigungstage) ? "pruefen" : l.Stand ?? "pruefen";

    /// <summary>Why an order is refused, or null when the stand allows work.</summary>
    public static string? Sperre() => Stand(Laden()) switch
    {
        "test" or "gekauft" => null,
        "test_vorbei" => "Die 14 Tage Testzeit sind vorbei. Mit einer Lizenz geht es weiter.",
        "pruefen" => "Die Lizenz muss online bestätigt werden.",
        _ => "Diese Version ist nicht in der Lizenz enthalten.",
    };

    /// <summary>The stand as MainWindow.LizenzUebernehmen reads it: stand, tage, schluessel, meldung.</summary>
    static void Antworten(Lizenzdatei l, string? meldung = null)
    {
        JsonObject j = new() { ["stand"] = Stand(l), ["tage"] = Tage(l) };
        if (l.Schluessel != null)
            j["schluessel"] = l.Schluessel;
        if (meldung != null)
            j["meldung"] = meldung;
        Programm.Melden(j);
    }

    /// <summary>
    /// Asks the licence server. It answers {"stand": "gekauft"|"updates_vorbei"} for a key it
    /// accepts, and {"grund": …} for one it refuses.
    /// </summary>
    static (bool Erreicht, string? Stand, string Grund) Fragen(string befehl, string schluessel)
    {
        try
        {
            JsonObject anfrage = new()
            {
                ["schluessel"] = schluessel, ["rechner"] = Environment.MachineName,
                ["version"] = typeof(Lizenz).Assembly.GetName().Version?.ToString(3)
            };
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            using HttpResponseMessage antwort = http.Send(new(HttpMethod.Post, Server.TrimEnd('/') + "/" + befehl)
            {
                Content = new StringContent(anfrage.ToJsonString(), Encoding.UTF8, "application/json")
            });
            JsonNode? j = JsonNode.Parse(antwort.Content.ReadAsStream());
            string? stand = j?["stand"]?.GetValue<string>();
            return (true, stand is "gekauft" or "updates_vorbei" ? stand : null,
                j?["grund"]?.GetValue<string>() ?? "Der Lizenzserver hat den Schlüssel nicht angenommen.");
        }
        catch (Exception e)
        {
            return (false, null, "Der Lizenzserver ist nicht erreichbar (" + e.Message + ").");
        }
    }

    public static void Befehl(string befehl, string? schluessel)
    {
        Lizenzdatei l = Laden();
        switch (befehl)
        {
            case "aktivieren":
                schluessel = schluessel?.Trim();
                if (string.IsNullOrEmpty(schluessel))
                {
                    Antworten(l, "Bitte den Lizenzschlüssel aus der E-Mail einfügen.");
                    return;
                }
                (_, string? stand, string grund) = Fragen("aktivieren", schluessel);
                if (stand == null)
                {
                    Antworten(l, grund);
                    return;
                }
                (l.Schluessel, l.Stand, l.Bestaetigt) = (schluessel, stand, DateTime.UtcNow);
                Sichern(l);
                Antworten(l, "Die Lizenz ist aktiviert.");
                return;

            case "lizenz-auffrischen" when l.Schluessel != null:
                (bool erreicht, string? neu, string warum) = Fragen("pruefen", l.Schluessel);
                if (neu != null)
                    (l.Stand, l.Bestaetigt) = (neu, DateTime.UtcNow);
                // A key the server refuses is forgotten; an unreachable server leaves it to the 30 days.
                else if (erreicht)
                    (l.Schluessel, l.Stand) = (null, null);
                Sichern(l);
                Antworten(l, neu == null ? warum : null);
                return;

            case "abmelden" when l.Schluessel != null:
                Fragen("abmelden", l.Schluessel);
                (l.Schluessel, l.Stand) = (null, null);
                Sichern(l);
                Antworten(l, "Dieser Rechner ist abgemeldet.");
                return;

            default:
                Antworten(l);
                return;
        }
    }
}
