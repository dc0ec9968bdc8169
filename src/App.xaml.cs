using System.Windows;

namespace IMAGEsize;

public partial class App : Application
{
    /// <summary>
    /// Files and folders from the command line, for example through "Open with". Empty when none.
    /// </summary>
    public static string[] Startdateien { get; private set; } = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        // Set before the base call, which opens MainWindow through StartupUri.
        Startdateien = e.Args;
        base.OnStartup(e);
    }
}
