using System.Text.Json.Nodes;

namespace IMAGEsize.Rechenkern;

/// <summary>Der Kern: rechnet für das Fenster und meldet eine JSON-Zeile je Ereignis.</summary>
static class Programm
{
    static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "lizenz" or "lizenz-auffrischen" or "aktivieren" or "abmelden":
                Lizenz.Befehl(args[0], args.ElementAtOrDefault(1));
                return 0;
            case "auftrag" when args.Length == 2:
                // The order is read first, so the window's write never meets a closed pipe.
                string auftrag = args[1] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[1]);
                // Without a test or bought licence the core does nothing else.
                if (Lizenz.Sperre() is { } grund)
                    Melden(new() { ["ereignis"] = "lizenz", ["grund"] = grund });
                else
                    Auftrag.Ausfuehren(auftrag);
                return 0;
            default:
                Console.Error.WriteLine("imagesize-kern auftrag DATEI|- | lizenz | lizenz-auffrischen | aktivieren SCHLÜSSEL | abmelden");
                return 2;
        }
    }

    /// <summary>One JSON object a line, as MainWindow.Zeile reads them.</summary>
    public static void Melden(JsonObject o) => Console.WriteLine(o.ToJsonString());
}
