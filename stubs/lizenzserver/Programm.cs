// Stand-in for the IMAGEsize licence server, which can't be had here. It listens on 127.0.0.1
// at the port it is given, answers the core's requests (POST /aktivieren, /pruefen, /abmelden
// with a JSON body {"schluessel", "rechner", "version"}) and refuses every key with a reason.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("lizenzserver PORT");
    return 2;
}
using HttpListener server = new();
server.Prefixes.Add($"http://127.0.0.1:{port}/");
server.Start();
Console.WriteLine($"Lizenzserver (Stellvertreter) auf http://127.0.0.1:{port}/");
while (true)
{
    HttpListenerContext k = server.GetContext();
    string befehl = k.Request.Url!.AbsolutePath.Trim('/');
    string? schluessel = null;
    try { schluessel = JsonNode.Parse(k.Request.InputStream)?["schluessel"]?.GetValue<string>(); } catch { }
    Console.WriteLine($"{befehl} {schluessel}");
    string grund = befehl is "aktivieren" or "pruefen" or "abmelden"
        ? $"Der Schlüssel „{schluessel}“ ist nicht bekannt."
        : $"Unbekannte Anfrage „{befehl}“.";
    k.Response.ContentType = "application/json; charset=utf-8";
    byte[] text = Encoding.UTF8.GetBytes(new JsonObject { ["grund"] = grund }.ToJsonString());
    k.Response.OutputStream.Write(text);
    k.Response.Close();
}
