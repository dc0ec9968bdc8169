using System.Text.Json.Nodes;

namespace IMAGEsize.Rechenkern;

/// <summary>Der Kern: rechnet für das Fenster und meldet eine JSON-Zeile je Ereignis.</summary>
static class Programm
{
    static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "auftrag" when args.Length == 2:
                Auftrag.Ausfuehren(args[1] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[1]));
                return 0;
            default:
                Console.Error.WriteLine("imagesize-kern auftrag DATEI|-");
                return 2;
        }
    }

    /// <summary>One JSON object a line, as MainWindow.Zeile reads them.</summary>
    public static void Melden(JsonObject o) => Console.WriteLine(o.ToJsonString());
}
