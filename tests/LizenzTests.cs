/*
 * Runs the licence commands as separate calls to the built core through Kern.Json. Every test gets
 * its own temp folder for config and data, plus a licence server URL that cannot be reached. The
 * xUnit collection keeps these tests from running in parallel with others in it, because
 * environment variables are shared by the whole process.
 */
using System.Text.Json.Nodes;

namespace IMAGEsize.Tests;

/// <summary>The licence commands through Kern.Json, as the window calls them, against the built core.</summary>
[Collection("Kern")]
public sealed class LizenzTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh folder.
    /// </summary>
    readonly string ordner = Directory.CreateTempSubdirectory("imagesize-test").FullName;

    public LizenzTests()
    {
        KernUmgebung.Setzen(ordner);
        // Nothing listens on this port of this machine: the server is unreachable.
        Environment.SetEnvironmentVariable("IMAGESIZE_LIZENZSERVER", "http://127.0.0.1:9");
    }

    public void Dispose()
    {
        // Clearing the variable stops later tests in the process from inheriting the dead server.
        Environment.SetEnvironmentVariable("IMAGESIZE_LIZENZSERVER", null);
        Directory.Delete(ordner, true);
    }

    static string S(JsonObject j, string name) => j[name]!.GetValue<string>();

    [Fact]
    public async Task AktivierenOhneErreichbarenServerWirdAbgelehnt()
    {
        // A failed activation leaves the state at "test" and stores no key.
        JsonObject abgelehnt = await Kern.Json("aktivieren", "ABCD-1234");
        Assert.Equal("test", S(abgelehnt, "stand"));
        Assert.Null(abgelehnt["schluessel"]);
        Assert.Contains("nicht erreichbar", S(abgelehnt, "meldung"));

        // A key made only of whitespace is rejected with its own message.
        JsonObject leer = await Kern.Json("aktivieren", " ");
        Assert.Equal("test", S(leer, "stand"));
        Assert.Contains("Lizenzschlüssel", S(leer, "meldung"));
    }

    [Fact]
    public async Task TestzeitVierzehnTageDannGesperrt()
    {
        JsonObject neu = await Kern.Json("lizenz");
        // A fresh config folder starts a 14-day trial.
        Assert.Equal(("test", 14), (S(neu, "stand"), neu["tage"]!.GetValue<int>()));

        // This path lies under the XDG_CONFIG_HOME that KernUmgebung set.
        string datei = Path.Combine(ordner, "config", "IMAGEsize", "lizenz.json");
        JsonObject stand = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
        // Backdating the trial start by 15 days puts it one day past the trial length.
        stand["TestBeginn"] = DateTime.UtcNow.AddDays(-15);
        File.WriteAllText(datei, stand.ToJsonString());

        Assert.Equal("test_vorbei", S(await Kern.Json("lizenz-auffrischen"), "stand"));
        using System.Diagnostics.Process p = Kern.Auftrag(Kern.AuftragJson(new Daten(), new Vorgabe(), [ordner], []));
        // The whole output is parsed as one object, so the job must stop with only the licence
        // event.
        JsonObject e = JsonNode.Parse(p.StandardOutput.ReadToEnd())!.AsObject();
        Assert.Equal("lizenz", S(e, "ereignis"));
        Assert.Contains("Testzeit", S(e, "grund"));
    }
}
