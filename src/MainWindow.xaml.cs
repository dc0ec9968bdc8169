/*
 * Shrinks JPEG and HEIC photos by handing them to an external worker process and shows every page
 * of the app as plain WPF controls that Zeichnen rebuilds from scratch whenever state changes.
 * Dropped, picked or startup files go through Ablegen, which may ask for confirmation, and then
 * Starten, which can convert HEIC files first, launches the worker through Kern.Auftrag and parses
 * each line of its standard output as a JSON event in Zeile. A five-second timer polls a watched
 * folder and feeds new files into the same Starten path once their size has stopped changing.
 * License state arrives from Kern.Json replies, and any state other than "gekauft" or "test"
 * confines the window to the license and help pages. Environment variables can preselect a page or
 * preset, queue files, periodically write a state file, or render every page to PNG and close.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IMAGEsize;

public partial class MainWindow : Window
{
    /// <summary>
    /// Page ids and captions for the navigation list, in display order, so an index here equals
    /// Navigation.SelectedIndex. The "Bearbeiten" button selects index 1 and the "Zurück" buttons
    /// select 0, so reordering this array changes where they lead. The pages "lizenz", "hilfe" and
    /// "details" are outside this list.
    /// </summary>
    static readonly (string Id, string Name)[] Seiten =
    [
        ("start", "Verkleinern"), ("vorgaben", "Vorgaben"), ("groessen", "Größen"),
        ("wasserzeichen", "Wasserzeichen"), ("ueberwacht", "Überwachter Ordner"),
        ("verlauf", "Verlauf"), ("einstellungen", "Einstellungen"),
    ];

    /// <summary>
    /// Created once when the window is constructed; every page reads and edits this instance
    /// directly, and Zeichnen and several handlers call its Sichern.
    /// </summary>
    readonly Daten d = Daten.Laden();
    /// <summary>
    /// Per-file results of the current or most recent run, filled by Zeile and cleared at the start
    /// of each Starten; all counts, sums and the history entry are derived from it.
    /// </summary>
    readonly List<Ergebnis> ergebnisse = [];
    readonly string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// Id of the page shown; besides the ids in Seiten it can be "lizenz", "hilfe" or "details".
    /// </summary>
    string seite = "start";
    /// <summary>
    /// Orange status text on the start page; an empty string means there is nothing to show, and
    /// each run starts by clearing it.
    /// </summary>
    string meldung = "";

    /// <summary>
    /// Worker process of the running job; set in Starten and disposed and nulled there once output
    /// ends, and killed by the stop button.
    /// </summary>
    Process? prozess;
    /// <summary>
    /// True while a run is in progress; Ablegen and Pruefen refuse to start another run and the
    /// pick buttons are disabled while it is set.
    /// </summary>
    bool laeuft;
    /// <summary>
    /// Total file count from the worker's "start" event; while it is still 0 the progress line
    /// reads as collecting instead of "n von m".
    /// </summary>
    int gesamt;
    /// <summary>
    /// Highest "nr" seen in "datei" events, used as the progress bar value.
    /// </summary>
    int nr;
    /// <summary>
    /// Where the outputs of the current run land: the preset's folder, an "IMAGEsize" folder next
    /// to the first input, or null when originals are replaced.
    /// </summary>
    string? zielordner;
    /// <summary>
    /// Preset being edited on the presets page, kept apart from the active preset; filled from the
    /// active one the first time that page is drawn.
    /// </summary>
    string? vorgabeGewaehlt;

    // Lizenz
    string lizenz = "test";
    /// <summary>
    /// Key shown read-only on the license page once the state is "gekauft".
    /// </summary>
    string schluessel = "";
    /// <summary>
    /// Extra text from the last license reply, shown on the license page when not empty.
    /// </summary>
    string lizenzMeldung = "";
    /// <summary>
    /// Remaining trial days as last reported; 14 until the first reply says otherwise.
    /// </summary>
    int tage = 14;

    // Überwachung
    readonly DispatcherTimer waechter = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Size of each candidate file seen on the previous watch tick. A file is only processed when
    /// two consecutive ticks read the same non-zero size, so a file that is still growing waits
    /// until it stops.
    /// </summary>
    readonly Dictionary<string, long> groessenVorher = [];

    public MainWindow()
    {
        InitializeComponent();
        // Shrinks the designed size to the screen work area on small displays; it never enlarges
        // or moves the window.
        Rect arbeitsbereich = SystemParameters.WorkArea;
        if (Height > arbeitsbereich.Height)
            Height = arbeitsbereich.Height;
        if (Width > arbeitsbereich.Width)
            Width = arbeitsbereich.Width;
        VersionText.Text = "IMAGEsize " + version;
        // Each entry keeps its page id in Tag, which Navigation_SelectionChanged reads back, and
        // gets the automation id "seite.<id>".
        foreach ((string id, string name) in Seiten)
        {
            ListBoxItem eintrag = new()
            {
                Content = name,
                Tag = id,
                Padding = new Thickness(14, 8, 14, 8),
                FontSize = 14,
            };
            AutomationProperties.SetAutomationId(eintrag, "seite." + id);
            Navigation.Items.Add(eintrag);
        }
        // IMAGESIZE_ANSICHT can choose the initial page; an id missing from Seiten gives -1 from
        // FindIndex, which is clamped to the first entry.
        seite = Environment.GetEnvironmentVariable("IMAGESIZE_ANSICHT") ?? "start";
        Navigation.SelectedIndex = Math.Max(0, Array.FindIndex(Seiten, s => s.Id == seite));
        Drop += (_, e) =>
        {
            // Only drops that carry a file path array are handled; any other dragged data is
            // ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] pfade)
                Ablegen(pfade);
        };
        // The timer runs for the whole lifetime of the window; Pruefen itself returns at once when
        // watching is off, a run is busy or the app is locked.
        waechter.Tick += (_, _) => Pruefen();
        waechter.Start();
        // The license is applied before queued files are processed because Ablegen checks Frei;
        // the field defaults to "test", so without this order an expired trial could still start a
        // run with the startup files.
        Loaded += async (_, _) =>
        {
            LizenzUebernehmen(await Kern.Json("lizenz"));
            // Seite aktualisieren, falls der Test in der Zwischenzeit abgelaufen ist.
            LizenzUebernehmen(await Kern.Json("lizenz-auffrischen"));
            if (App.Startdateien.Length > 0)
                Ablegen(App.Startdateien);
            Automatik();
        };
    }

    private void Navigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selected ListBoxItem changes the page; setting SelectedIndex to -1 leaves seite
        // untouched, which is why the license and help handlers assign seite themselves.
        if (Navigation.SelectedItem is ListBoxItem eintrag)
        {
            seite = (string)eintrag.Tag;
            Zeichnen();
        }
    }

    /// <summary>
    /// True only for "gekauft" and "test"; every other state, such as "test_vorbei" or "pruefen",
    /// locks the app.
    /// </summary>
    bool Frei => lizenz is "gekauft" or "test";

    /// <summary>Stand aus dem Kern: stand, tage, schluessel, meldung.</summary>
    void LizenzUebernehmen(JsonObject j)
    {
        // A reply without a string "stand" leaves every license field and the UI as they were.
        if (j["stand"]?.GetValue<string>() is not { } stand)
            return;
        lizenz = stand;
        // Days are only replaced when the reply carries them; otherwise the last value stays.
        if (j["tage"] is { } t)
            tage = t.GetValue<int>();
        // A key in the reply always wins; without one, the old key is kept only for "gekauft" and
        // cleared otherwise, e.g. a reply {stand:"test"} clears a key shown before.
        schluessel = j["schluessel"]?.GetValue<string>() ?? (stand == "gekauft" ? schluessel : "");
        // The message is only replaced by a JSON string, so a missing or null "meldung" keeps the
        // previous text.
        if (j["meldung"] is { } info && info.GetValueKind() == JsonValueKind.String)
            lizenzMeldung = info.GetValue<string>();
        // The button caption mirrors the state, using the singular for exactly one remaining day.
        LizenzKnopf.Content = lizenz switch
        {
            "test" => tage == 1 ? "Test: noch 1 Tag" : $"Test: noch {tage} Tage",
            "gekauft" => "Lizenz: gekauft",
            "test_vorbei" => "Testzeit vorbei",
            "pruefen" => "Lizenz prüfen",
            "updates_vorbei" => "Update nicht enthalten",
            _ => "Keine Lizenz",
        };
        // Redrawing also applies the lock in Zeichnen, so a reply that ends the trial moves the
        // user to the license page at once.
        Zeichnen();
    }

    void LizenzKnopf_Click(object s, RoutedEventArgs e)
    {
        seite = "lizenz";
        // Deselecting the list shows no navigation entry as active; the handler ignores the empty
        // selection, so seite was set just before.
        Navigation.SelectedIndex = -1;
        Zeichnen();
    }

    void Hilfe_Click(object s, RoutedEventArgs e)
    {
        seite = "hilfe";
        Navigation.SelectedIndex = -1;
        Zeichnen();
    }

    /// <summary>
    /// Central redraw: discards the current controls and builds the page for seite anew, which also
    /// resets focus and scroll position. Nearly every change calls it, and it is the only place the
    /// lock redirect happens.
    /// </summary>
    void Zeichnen()
    {
        // While locked, every page except help becomes the license page, whatever the list
        // selection says.
        if (!Frei && seite != "hilfe")
            seite = "lizenz";
        // "start", "details" and any unknown id all fall to StartSeite; the details page is only
        // shown by setting Inhalt.Content directly, so a redraw while it is visible brings back
        // the start page.
        Inhalt.Content = seite switch
        {
            "vorgaben" => VorgabenSeite(),
            "groessen" => GroessenSeite(),
            "wasserzeichen" => WasserzeichenSeite(),
            "ueberwacht" => UeberwachtSeite(),
            "verlauf" => VerlaufSeite(),
            "einstellungen" => EinstellungenSeite(),
            "lizenz" => LizenzSeite(),
            "hilfe" => HilfeSeite(),
            _ => StartSeite(),
        };
        // Runs after every redraw, so edits made by handlers that do not redraw, such as text
        // fields and sliders, reach d.Sichern at the next redraw.
        d.Sichern();
    }

    static TextBlock Titel(string t) =>
        new() { Text = t, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };

    static TextBlock Ueber(string t) =>
        new() { Text = t, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) };

    static TextBlock Leise(string t) =>
        new()
        {
            Text = t,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };

    /// <summary>
    /// Button whose automation id lets UI automation find it; the click simply calls the given
    /// action.
    /// </summary>
    static Button Knopf(string text, string id, Action klick)
    {
        Button b = new() { Content = text };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => klick();
        return b;
    }

    /// <summary>
    /// IsChecked is set before the handlers are attached, so building the box never calls setzen;
    /// afterwards setzen gets true or false on each toggle.
    /// </summary>
    static CheckBox Haken(string text, string id, bool wert, Action<bool> setzen)
    {
        CheckBox c = new() { Content = text, IsChecked = wert };
        AutomationProperties.SetAutomationId(c, id);
        c.Checked += (_, _) => setzen(true);
        c.Unchecked += (_, _) => setzen(false);
        return c;
    }

    /// <summary>
    /// Each item keeps its value in Tag and its caption in Content. A current value not in the list
    /// selects the first item visually but, because the handler is attached afterwards, does not
    /// call setzen, so the stored value stays as it was until the user picks one.
    /// </summary>
    static ComboBox Auswahl(string id, (string Wert, string Name)[] werte, string aktuell,
        Action<string> setzen)
    {
        ComboBox box = new() { HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(box, id);
        foreach ((string wert, string name) in werte)
            box.Items.Add(new ComboBoxItem { Content = name, Tag = wert });
        box.SelectedIndex = Math.Max(0, Array.FindIndex(werte, x => x.Wert == aktuell));
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem item)
                setzen((string)item.Tag);
        };
        return box;
    }

    /// <summary>
    /// Text field that reports every keystroke to setzen; the starting text is assigned before the
    /// handler, so building it calls nothing.
    /// </summary>
    static TextBox Feld(string id, string wert, Action<string> setzen)
    {
        TextBox feld = new() { Text = wert, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 300 };
        AutomationProperties.SetAutomationId(feld, id);
        feld.TextChanged += (_, _) => setzen(feld.Text);
        return feld;
    }

    /// <summary>
    /// Tile with a gray caption over a large bold value, used for the savings figures.
    /// </summary>
    static Border Kachel(string titel, string wert)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(243, 245, 247)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 12, 0),
            MinWidth = 190,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = titel, Foreground = Brushes.Gray },
                    new TextBlock { Text = wert, FontSize = 24, FontWeight = FontWeights.Bold },
                },
            },
        };
    }

    /// <summary>
    /// Lays out the given elements left to right in the order passed.
    /// </summary>
    static StackPanel Reihe(params UIElement[] e)
    {
        StackPanel s = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        foreach (UIElement x in e)
            s.Children.Add(x);
        return s;
    }

    /// <summary>
    /// Returns the chosen folder, or null when the dialog is cancelled.
    /// </summary>
    static string? OrdnerWaehlen()
    {
        OpenFolderDialog w = new();
        return w.ShowDialog() == true ? w.FolderName : null;
    }

    // Seiten

    UIElement StartSeite()
    {
        // Start page: drop zone with pick buttons, preset choice, and a report block for the
        // running or finished job.
        StackPanel s = new();
        s.Children.Add(Titel("Verkleinern"));
        Border ablage = new()
        {
            BorderBrush = Brushes.Silver,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(30),
            MinHeight = 200,
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 250)),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Fotos oder Ordner hier ablegen",
                        FontSize = 22,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "JPEG und HEIC · gleiche Pixelmaße · alle Metadaten bleiben",
                        Foreground = Brushes.Gray,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 14),
                    },
                },
            },
        };
        // The filter lists the same extensions that Dateien accepts for the watched folder.
        Button waehlen = Knopf("Auswählen …", "start.waehlen", () =>
        {
            OpenFileDialog w = new() { Multiselect = true, Filter = "Fotos|*.jpg;*.jpeg;*.jpe;*.jfif;*.heic;*.heif" };
            if (w.ShowDialog() == true)
                Ablegen(w.FileNames);
        });
        Button ordner = Knopf("Ordner …", "start.ordner", () =>
        {
            if (OrdnerWaehlen() is { } o)
                Ablegen([o]);
        });
        // Both pick buttons are disabled during a run; the next lines add them as the third child
        // of the drop zone's panel and centre that row.
        waehlen.IsEnabled = ordner.IsEnabled = !laeuft;
        ((StackPanel)ablage.Child).Children.Add(Reihe(waehlen, ordner));
        ((StackPanel)ablage.Child).Children[2].SetValue(
            FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        s.Children.Add(ablage);

        // Die Vorgabe für den nächsten Lauf.
        ComboBox vorgabe = Auswahl("start.vorgabe",
            d.Vorgaben.Select(v => (v.Id, v.Name)).ToArray(), d.Aktiv.Id, id =>
            {
                // Changing the preset redraws so the target description below follows the new
                // preset.
                d.AktiveVorgabe = id;
                Zeichnen();
            });
        // "Bearbeiten" selects index 1, which is the presets page only while "vorgaben" stays
        // second in Seiten.
        s.Children.Add(Reihe(
            new TextBlock { Text = "Speichern als  ", VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray },
            vorgabe,
            Knopf("Bearbeiten …", "start.vorgabeBearbeiten", () => Navigation.SelectedIndex = 1)));
        s.Children.Add(Leise(d.ZielText(d.Aktiv)));

        // The report appears while running, after a run that produced results, or when a message
        // is pending.
        if (laeuft || ergebnisse.Count > 0 || meldung != "")
        {
            StackPanel bericht = new() { Margin = new Thickness(0, 18, 0, 0) };
            if (laeuft)
            {
                // A maximum of at least 1 keeps the bar valid while gesamt is still 0.
                bericht.Children.Add(new ProgressBar
                {
                    Height = 8,
                    Maximum = Math.Max(gesamt, 1),
                    Value = nr,
                });
                bericht.Children.Add(Reihe(
                    new TextBlock
                    {
                        Text = gesamt > 0 ? $"{nr} von {gesamt} Fotos   " : "Fotos werden gesammelt …   ",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    Knopf("Anhalten", "start.stop", () =>
                    {
                        // Killing the worker ends its output stream, so the read loop in Starten
                        // finishes and the usual cleanup and history entry follow; any exception
                        // from Kill is swallowed. No redraw happens here, the message appears with
                        // the next redraw.
                        try { prozess?.Kill(); } catch { }
                        meldung = "Angehalten. Fertige Fotos sind gespeichert, die übrigen unverändert.";
                    })));
            }
            (long vorher, long nachher) = Summe();
            // Savings are clamped at zero. Percentage example: 10 000 000 bytes before and 6 500
            // 000 after gives 1 − 0.65 = 0.35, shown as "35 %"; a dash replaces it when nothing
            // was measured, avoiding a division by zero.
            bericht.Children.Add(Reihe(
                Kachel("Gespart", Text.Bytes(Math.Max(0, vorher - nachher))),
                Kachel("Ersparnis", vorher > 0
                    ? $"{Math.Round(100.0 * (1 - nachher / (double)vorher))} %"
                    : "–"),
                Kachel("Insgesamt gespart", Text.Bytes(d.GesamtGespart))));
            if (meldung != "")
                bericht.Children.Add(new TextBlock
                {
                    Text = meldung,
                    Foreground = Brushes.DarkOrange,
                    TextWrapping = TextWrapping.Wrap,
                });
            // "unveraendert" and "vorhanden" are reported together as unchanged.
            if (!laeuft && ergebnisse.Count > 0)
            {
                bericht.Children.Add(Leise(
                    $"{Zahl("kleiner")} kleiner · {Zahl("unveraendert") + Zahl("vorhanden")} unverändert · {Zahl("fehler")} Fehler"));
                // Details are shown by setting the content directly rather than through Zeichnen.
                StackPanel knoepfe = Reihe(Knopf("Details …", "start.details", () =>
                {
                    seite = "details";
                    Inhalt.Content = DetailsSeite();
                }));
                // The Explorer button only appears when the target folder really exists.
                if (zielordner != null && Directory.Exists(zielordner))
                    knoepfe.Children.Add(Knopf("Im Explorer zeigen", "start.explorer", () =>
                        Process.Start("explorer.exe", zielordner)));
                bericht.Children.Add(knoepfe);
            }
            s.Children.Add(bericht);
        }
        return s;
    }

    /// <summary>
    /// Counts results whose status matches exactly.
    /// </summary>
    int Zahl(string status) => ergebnisse.Count(e => e.Status == status);

    (long vorher, long nachher) Summe()
    {
        // Only "kleiner" and "unveraendert" enter the sums; skipped and failed files are left out.
        // Example: 5 MB→2 MB kleiner, 1 MB→1 MB unveraendert and a 3 MB fehler give (6 MB, 3 MB).
        List<Ergebnis> gemessen = ergebnisse.Where(e => e.Status is "kleiner" or "unveraendert").ToList();
        return (gemessen.Sum(e => e.Vorher), gemessen.Sum(e => e.Nachher));
    }

    /// <summary>
    /// Lists results grouped by status in a fixed order, skipping groups with no entries.
    /// </summary>
    UIElement DetailsSeite()
    {
        StackPanel s = new();
        s.Children.Add(Titel("Details"));
        (string status, string name)[] gruppen =
        [
            ("kleiner", "Kleiner"), ("unveraendert", "So gelassen"),
            ("vorhanden", "Schon vorhanden"), ("fehler", "Nicht gespeichert"),
        ];
        foreach ((string status, string name) in gruppen)
        {
            List<Ergebnis> zeilen = ergebnisse.Where(e => e.Status == status).ToList();
            if (zeilen.Count == 0)
                continue;
            s.Children.Add(Ueber($"{name} ({zeilen.Count})"));
            foreach (Ergebnis e in zeilen)
                s.Children.Add(Leise(
                    $"{Path.GetFileName(e.Quelle)}  ·  {e.Groesse}  ·  {Text.Bytes(e.Vorher)} → {Text.Bytes(e.Nachher)}"
                    + (e.Grund != null ? $"  ·  {e.Grund}" : "")));
        }
        // Back to the start page through Zeichnen, which redraws it with the current results.
        s.Children.Add(Reihe(Knopf("Zurück", "details.schliessen", () =>
        {
            seite = "start";
            Zeichnen();
        })));
        return s;
    }

    // Arbeiten

    void Ablegen(string[] pfade)
    {
        // Nothing happens when no paths are given, the app is locked or a run is busy; files
        // dropped during a run are not queued.
        if (pfade.Length == 0 || !Frei || laeuft)
            return;
        // The preset active at drop time is used for this run.
        Vorgabe v = d.Aktiv;
        // Confirmation is only asked in replace mode, when the setting is on and IMAGESIZE_ZUSTAND
        // is unset, so runs with a state file are never held by a modal dialog.
        if (v.Ziel == "ersetzen" && d.Einstellungen.VorErsetzenFragen
            && Environment.GetEnvironmentVariable("IMAGESIZE_ZUSTAND") == null)
        {
            string frage = v.Originale == "papierkorb"
                ? "Die kleineren Fotos ersetzen die Originale. Die Originale kommen in den Papierkorb."
                : "Die kleineren Fotos ersetzen die Originale. Die Originale werden gelöscht.";
            // Anything but OK, including closing the box, cancels the run.
            if (MessageBox.Show(this, frage, "Originale ersetzen?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
        }
        Starten(pfade, v);
    }

    /// <summary>
    /// Runs one job from start to end. It is async void and started from the UI thread, so code
    /// after each await runs on the UI thread again and can touch fields and controls directly.
    /// Callers are Ablegen and Pruefen.
    /// </summary>
    async void Starten(string[] pfade, Vorgabe v)
    {
        // The missing-folder check comes before laeuft is set, so the run is refused without any
        // state change except the message.
        if (v.Ziel == "ordner" && v.Ordner == null)
        {
            meldung = "Für „" + v.Name + "“ ist noch kein Zielordner gewählt (Vorgaben).";
            Zeichnen();
            return;
        }
        laeuft = true;
        nr = 0;
        gesamt = 0;
        ergebnisse.Clear();
        meldung = "";
        // "daneben" uses the folder of the first path only, e.g. dropping C:\A\x.jpg and
        // D:\B\y.jpg gives C:\A\IMAGEsize; a path with no parent folder gives just "IMAGEsize".
        zielordner = v.Ziel switch
        {
            "ordner" => v.Ordner,
            "daneben" => Path.Combine(Path.GetDirectoryName(pfade[0]) ?? "", "IMAGEsize"),
            _ => null,
        };
        // Redraw now so the progress view appears before any slow work starts.
        Zeichnen();

        // HEIC conversion runs on a worker thread; the map it returns goes into the job
        // description, and the directories of its values are deleted after the run.
        Dictionary<string, string> ersatz = d.Einstellungen.Heic
            ? await Task.Run(() => Kern.HeicUmwandeln(pfade))
            : [];

        try
        {
            // Each output line is handled on the UI thread as it arrives; the loop ends when the
            // worker closes its output, after which the exit is awaited.
            prozess = Kern.Auftrag(Kern.AuftragJson(d, v, pfade, ersatz));
            string? zeile;
            while ((zeile = await prozess.StandardOutput.ReadLineAsync()) != null)
                Zeile(zeile);
            await prozess.WaitForExitAsync();
        }
        catch (Exception fehler)
        {
            // Any failure to launch or read ends up as a message; the cleanup below still runs.
            meldung = "Der Rechenkern ließ sich nicht starten (" + fehler.Message + "). Bitte IMAGEsize neu entpacken.";
        }
        // Deletes each directory that holds a converted file, recursively, ignoring errors; this
        // also happens after a failed or stopped run.
        foreach (string ersetzt in ersatz.Values)
            try { Directory.Delete(Path.GetDirectoryName(ersetzt)!, true); } catch { }
        // Cleared before the history entry and redraw so the start page shows the finished state.
        laeuft = false;
        prozess?.Dispose();
        prozess = null;
        // A history entry is only written when at least one result arrived, and it goes to the
        // front so the newest run comes first.
        if (ergebnisse.Count > 0)
        {
            (long vorher, long nachher) = Summe();
            d.Verlauf.Insert(0, new Sitzung
            {
                Datum = DateTime.Now,
                Vorgabe = v.Name,
                Kleiner = Zahl("kleiner"),
                Unveraendert = Zahl("unveraendert") + Zahl("vorhanden"),
                Fehler = Zahl("fehler"),
                Vorher = vorher,
                Nachher = nachher,
            });
            d.GesamtGespart += Math.Max(0, vorher - nachher);
            if (d.Einstellungen.OrdnerOeffnen && zielordner != null && Directory.Exists(zielordner))
                Process.Start("explorer.exe", zielordner);
        }
        // Away from the start page nothing is rebuilt, which would discard focus and half-typed
        // text; only d.Sichern runs.
        if (seite == "start")
            Zeichnen();
        else
            d.Sichern();
    }

    void Zeile(string text)
    {
        JsonObject? j;
        // Lines that are not valid JSON are skipped, and so is valid JSON that is not an object,
        // since AsObject throws inside the same try.
        try
        {
            j = JsonNode.Parse(text)?.AsObject();
        }
        catch
        {
            return;
        }
        if (j == null)
            return;

        // Events are chosen by "ereignis"; unknown or missing names are ignored.
        switch (j["ereignis"]?.GetValue<string>())
        {
            case "start":
                gesamt = j["gesamt"]?.GetValue<int>() ?? 0;
                break;

            case "datei":
                // "quelle", "groesse", "status", "vorher", "nachher" and "nr" must be present;
                // only "ziel" and "grund" may be missing.
                Ergebnis ergebnis = new(j["quelle"]!.GetValue<string>(),
                    j["ziel"]?.GetValue<string>(), j["groesse"]!.GetValue<string>(),
                    j["status"]!.GetValue<string>(), j["grund"]?.GetValue<string>(),
                    j["vorher"]!.GetValue<long>(), j["nachher"]!.GetValue<long>(),
                    j["nr"]!.GetValue<int>());
                ergebnisse.Add(ergebnis);
                // Max keeps the progress from going backwards if numbers arrive out of order.
                nr = Math.Max(nr, ergebnis.Nr);
                break;

            // Both license and error events show their "grund", or "Fehler" when it is missing.
            case "lizenz":
            case "fehler":
                meldung = j["grund"]?.GetValue<string>() ?? "Fehler";
                break;
        }
        // The start page is redrawn for each line so progress and counts stay current.
        if (seite == "start")
            Zeichnen();
    }

    // Seiten

    UIElement VorgabenSeite()
    {
        StackPanel s = new();
        s.Children.Add(Titel("Vorgaben"));
        // Stays set across redraws, so the editor keeps showing the same preset while the user
        // works.
        vorgabeGewaehlt ??= d.Aktiv.Id;
        // If the chosen preset no longer exists, the first one is edited instead, which needs at
        // least one preset to exist.
        Vorgabe v = d.Vorgaben.FirstOrDefault(x => x.Id == vorgabeGewaehlt) ?? d.Vorgaben[0];
        s.Children.Add(Reihe(
            Auswahl("vorgaben.liste", d.Vorgaben.Select(x => (x.Id, x.Name)).ToArray(), v.Id, id =>
            {
                vorgabeGewaehlt = id;
                Zeichnen();
            }),
            Knopf("Neu", "vorgaben.neu", () =>
            {
                Vorgabe neue = new();
                d.Vorgaben.Add(neue);
                vorgabeGewaehlt = neue.Id;
                Zeichnen();
            }),
            Knopf("Duplizieren", "vorgaben.duplizieren", () =>
            {
                // A JSON round trip gives an independent copy; a fresh Guid keeps ids unique and "
                // Kopie" is appended to the name.
                Vorgabe kopie = JsonSerializer.Deserialize<Vorgabe>(
                    JsonSerializer.Serialize(v))!;
                kopie.Id = Guid.NewGuid().ToString();
                kopie.Name += " Kopie";
                d.Vorgaben.Add(kopie);
                vorgabeGewaehlt = kopie.Id;
                Zeichnen();
            }),
            Knopf("Löschen", "vorgaben.loeschen", () =>
            {
                // The last remaining preset cannot be deleted; afterwards the first preset is
                // selected.
                if (d.Vorgaben.Count > 1)
                {
                    d.Vorgaben.Remove(v);
                    vorgabeGewaehlt = d.Vorgaben[0].Id;
                    Zeichnen();
                }
            })));

        s.Children.Add(Ueber("Name"));
        // The name changes on each keystroke without a redraw, so the dropdown above shows the old
        // name until the next redraw.
        s.Children.Add(Feld("vorgabe.name", v.Name, x => v.Name = x));

        s.Children.Add(Ueber("Größen (bis zu 5)"));
        // Only sizes switched on in the sizes page can be picked.
        foreach (Groesse g in d.Groessen.Where(x => x.An))
        {
            CheckBox box = Haken(g.Name + "  (" + g.Regel + ")", "vorgabe.groesse." + g.Id,
                v.Groessen.Contains(g.Id),
                an =>
                {
                    // At most five and at least one size per preset. The redraw resets a refused
                    // box: unchecking the only size leaves it in the list and the box reappears
                    // checked.
                    if (an && !v.Groessen.Contains(g.Id) && v.Groessen.Count < 5)
                        v.Groessen.Add(g.Id);
                    if (!an && v.Groessen.Count > 1)
                        v.Groessen.Remove(g.Id);
                    Zeichnen();
                });
            s.Children.Add(box);
        }
        s.Children.Add(Ueber("Ziel"));
        s.Children.Add(Auswahl("vorgabe.ziel", new[]
        {
            ("daneben", "Neben den Fotos"), ("ordner", "In einen Ordner"), ("ersetzen", "Originale ersetzen"),
        }, v.Ziel, x =>
        {
            v.Ziel = x;
            Zeichnen();
        }));
        // The folder row only exists for "ordner", and the originals choice below only for
        // "ersetzen".
        if (v.Ziel == "ordner")
            s.Children.Add(Reihe(
                new TextBlock { Text = (v.Ordner ?? "Kein Ordner gewählt") + "  ",
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray },
                Knopf("Ordner wählen …", "vorgabe.ordner", () =>
                {
                    if (OrdnerWaehlen() is { } o)
                    {
                        v.Ordner = o;
                        Zeichnen();
                    }
                })));
        if (v.Ziel == "ersetzen")
            s.Children.Add(Auswahl("vorgabe.originale", new[]
            {
                ("papierkorb", "Originale in den Papierkorb"), ("loeschen", "Originale löschen"),
            }, v.Originale, x => v.Originale = x));

        s.Children.Add(Ueber("Metadaten"));
        s.Children.Add(Auswahl("vorgabe.metadaten", new[]
        {
            ("alle", "Alles behalten"), ("ohne_ort", "Ohne Ort"),
            ("ohne_ort_kamera", "Ohne Ort und Kamera"), ("nur_copyright", "Nur Copyright und Kontakt"),
        }, v.Metadaten, x => v.Metadaten = x));
        s.Children.Add(Leise("Name ergänzen, wo er fehlt:"));
        s.Children.Add(Feld("vorgabe.nameErgaenzen", v.NameErgaenzen, x => v.NameErgaenzen = x));
        s.Children.Add(Leise("Copyright ergänzen, wo es fehlt ({jahr} = aktuelles Jahr):"));
        s.Children.Add(Feld("vorgabe.copyright", v.CopyrightErgaenzen, x => v.CopyrightErgaenzen = x));
        s.Children.Add(Auswahl("vorgabe.dateidatum", new[]
        {
            ("original", "Dateidatum wie das Original"), ("heute", "Dateidatum heute"),
        }, v.Dateidatum, x => v.Dateidatum = x));

        s.Children.Add(Ueber("Dateiname und Wasserzeichen"));
        // Changing the rename mode redraws so the text field appears or disappears.
        s.Children.Add(Auswahl("vorgabe.umbenennen", new[]
        {
            ("keine", "Nicht umbenennen"), ("vor", "Text davor"), ("nach", "Text danach"),
        }, v.Umbenennen, x =>
        {
            v.Umbenennen = x;
            Zeichnen();
        }));
        if (v.Umbenennen != "keine")
            s.Children.Add(Feld("vorgabe.umbenennenText", v.UmbenennenText, x => v.UmbenennenText = x));
        s.Children.Add(Haken("Wasserzeichen auf verkleinerten Größen", "vorgabe.wasserzeichen",
            v.Wasserzeichen,
            an => v.Wasserzeichen = an));
        return s;
    }

    UIElement GroessenSeite()
    {
        StackPanel s = new();
        s.Children.Add(Titel("Größen"));
        // Every size is listed; "voll" cannot be switched off and only non-built-in sizes get a
        // delete button.
        foreach (Groesse g in d.Groessen.ToList())
        {
            CheckBox box = Haken(g.Name + "  (" + g.Regel + ")", "groesse.an." + g.Id, g.An,
                an => g.An = an);
            box.IsEnabled = g.Id != "voll";
            StackPanel z = Reihe(box);
            if (!g.Eingebaut)
            {
                z.Children.Add(Knopf("Löschen", "groesse.loeschen." + g.Id, () =>
                {
                    d.Groessen.Remove(g);
                    Zeichnen();
                }));
            }
            s.Children.Add(z);
        }

        s.Children.Add(Ueber("Eigene Größe"));
        // Form values live in locals captured by the handlers below, so every redraw, including
        // the one after adding, resets the form to these defaults.
        string name = "";
        string grenze = "lange_kante";
        int px = 2048;
        int px2 = 2048;
        s.Children.Add(Leise("Name"));
        s.Children.Add(Feld("groesse.name", "", t => name = t));
        s.Children.Add(Auswahl("groesse.grenze", new[]
        {
            ("lange_kante", "Lange Kante"), ("kurze_kante", "Kurze Kante"), ("breite", "Breite"),
            ("hoehe", "Höhe"), ("beide_kanten", "Beide Kanten"),
        }, grenze, x => grenze = x));
        s.Children.Add(Leise("Pixel (bei „Beide Kanten“ Breite, dann Höhe)"));
        // TryParse writes 0 when the text is not a number, so invalid input makes px 0 and the add
        // button refuses it.
        s.Children.Add(Feld("groesse.px", "2048", t => int.TryParse(t, out px)));
        s.Children.Add(Feld("groesse.px2", "2048", t => int.TryParse(t, out px2)));
        s.Children.Add(Reihe(Knopf("Größe hinzufügen", "groesse.hinzufuegen", () =>
        {
            // Refused when the name is blank, px is below 16, or the trimmed name already exists,
            // e.g. " Web " when "Web" exists.
            if (string.IsNullOrWhiteSpace(name) || px < 16
                || d.Groessen.Any(x => x.Name == name.Trim()))
                return;
            // The second pixel value is only stored for "beide_kanten"; every other rule gets
            // null.
            d.Groessen.Add(new Groesse
            {
                Name = name.Trim(), Grenze = grenze, Px = px, Px2 = grenze == "beide_kanten" ? px2 : null,
            });
            Zeichnen();
        })));
        s.Children.Add(Leise(
            "IMAGEsize vergrößert und beschneidet nie. Kleinere Fotos behalten ihre Pixelmaße, nur die Datei wird kleiner."));
        return s;
    }

    UIElement WasserzeichenSeite()
    {
        // Controls write straight into the watermark settings; only logo changes redraw the page.
        Wasserzeichen w = d.Wasserzeichen;
        StackPanel s = new();
        s.Children.Add(Titel("Wasserzeichen"));
        s.Children.Add(Leise("Text"));
        s.Children.Add(Feld("wz.text", w.Text, t => w.Text = t));
        s.Children.Add(Reihe(
            new TextBlock { Text = (w.Logo != null ? Path.GetFileName(w.Logo) : "Kein Logo") + "  ",
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray },
            Knopf("Logo wählen …", "wz.logo", () =>
            {
                // Only PNG files can be picked as logo.
                OpenFileDialog dg = new() { Filter = "PNG|*.png" };
                if (dg.ShowDialog() == true)
                {
                    w.Logo = dg.FileName;
                    Zeichnen();
                }
            }),
            Knopf("Logo entfernen", "wz.logoWeg", () =>
            {
                w.Logo = null;
                Zeichnen();
            })));
        // The colour is stored as a flag: "weiss" sets it, any other choice clears it.
        s.Children.Add(Auswahl("wz.farbe", new[] { ("weiss", "Weiß"), ("schwarz", "Schwarz") },
            w.Weiss ? "weiss" : "schwarz", x => w.Weiss = x == "weiss"));
        s.Children.Add(Auswahl("wz.stelle", new[]
        {
            ("oben_links", "Oben links"), ("oben", "Oben"), ("oben_rechts", "Oben rechts"),
            ("links", "Links"), ("mitte", "Mitte"), ("rechts", "Rechts"),
            ("unten_links", "Unten links"), ("unten", "Unten"), ("unten_rechts", "Unten rechts"),
        }, w.Stelle, x => w.Stelle = x));
        s.Children.Add(Leise("Deckkraft"));
        // Opacity ranges from 0.1 to 1 and is written on each slider move without a redraw.
        Slider deck = new()
        {
            Minimum = 0.1,
            Maximum = 1,
            Value = w.Deckkraft,
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        deck.ValueChanged += (_, e) => w.Deckkraft = e.NewValue;
        s.Children.Add(deck);
        s.Children.Add(Leise("Größe"));
        // Size slider from 2 to 15, also written on each move.
        Slider groesse = new() { Minimum = 2, Maximum = 15, Value = w.Groesse, Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left };
        groesse.ValueChanged += (_, e) => w.Groesse = e.NewValue;
        s.Children.Add(groesse);
        s.Children.Add(Leise(
            "Das Wasserzeichen kommt nur auf verkleinerte Größen. Ein Logo überlagert den Text."));
        return s;
    }

    UIElement UeberwachtSeite()
    {
        Ueberwacht u = d.Ueberwacht;
        StackPanel s = new();
        s.Children.Add(Titel("Überwachter Ordner"));
        s.Children.Add(Reihe(
            new TextBlock { Text = (u.Ordner ?? "Kein Ordner gewählt") + "  ",
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray },
            Knopf("Ordner wählen …", "ueberwacht.ordner", () =>
            {
                if (OrdnerWaehlen() is { } o)
                {
                    // Choosing a folder records every photo already in it as known, so only files
                    // added later are processed.
                    u.Ordner = o;
                    u.Bekannt = Dateien();
                    Zeichnen();
                }
            })));
        // With no preset stored the first one is shown, but nothing is stored until the user picks
        // one; Pruefen also falls back to the first preset.
        s.Children.Add(Auswahl("ueberwacht.vorgabe", d.Vorgaben.Select(v => (v.Id, v.Name)).ToArray(),
            u.Vorgabe ?? d.Vorgaben[0].Id, x => u.Vorgabe = x));
        CheckBox an = Haken("Neue Fotos automatisch verkleinern", "ueberwacht.an", u.An, x =>
        {
            // Existing files are recorded before watching is switched on, so the next tick does
            // not process photos that were already there.
            if (x)
                u.Bekannt = Dateien();
            u.An = x;
            d.Sichern();
        });
        // The switch stays disabled until a folder has been chosen.
        an.IsEnabled = u.Ordner != null;
        s.Children.Add(an);

        // Autostart als Eintrag im Run-Schlüssel des angemeldeten Benutzers.
        // Der Schlüssel wird für jedes Lesen und Schreiben geöffnet und gleich wieder geschlossen.
        static RegistryKey? Run() =>
            Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        bool angemeldet;
        using (RegistryKey? lesen = Run())
            angemeldet = lesen?.GetValue("IMAGEsize") != null;
        s.Children.Add(Haken("Beim Anmelden öffnen", "ueberwacht.anmelden",
            angemeldet, x =>
            {
                using RegistryKey? autostart = Run();
                // The process path is quoted so a path with spaces stays one command; deleting
                // with false does not throw when the value is absent, and a key that cannot be
                // opened does nothing.
                if (x)
                    autostart?.SetValue("IMAGEsize", "\"" + Environment.ProcessPath + "\"");
                else
                    autostart?.DeleteValue("IMAGEsize", false);
            }));
        s.Children.Add(Leise(
            "Jedes neue JPEG oder HEIC in diesem Ordner wird mit der Vorgabe verkleinert, solange IMAGEsize läuft. Fotos, die schon vor dem Einschalten dort lagen, bleiben unverändert."));
        return s;
    }

    /// <summary>
    /// Lists photos in the watched folder and all subfolders; the extension test ignores case.
    /// </summary>
    List<string> Dateien()
    {
        string? o = d.Ueberwacht.Ordner;
        // No folder or a folder that no longer exists gives an empty list.
        if (o == null || !Directory.Exists(o))
            return [];
        // Any path containing a segment named exactly "IMAGEsize" is skipped, which is the folder
        // name "daneben" writes into, so outputs in the watched folder are not picked up again.
        string[] endungen = [".jpg", ".jpeg", ".jpe", ".jfif", ".heic", ".heif"];
        return Directory.EnumerateFiles(o, "*", SearchOption.AllDirectories)
            .Where(f => endungen.Contains(Path.GetExtension(f).ToLowerInvariant())
                        && !f.Split(Path.DirectorySeparatorChar).Contains("IMAGEsize"))
            .ToList();
    }

    void Pruefen()
    {
        Ueberwacht u = d.Ueberwacht;
        // Watching pauses while a run is busy or the app is locked; files found later are still
        // checked then.
        if (!u.An || laeuft || !Frei)
            return;
        List<string> neu = [];
        // Files whose size cannot be read on this tick are skipped and tried again on the next
        // one.
        foreach (string f in Dateien().Where(f => !u.Bekannt.Contains(f)))
        {
            long groesse;
            try { groesse = new FileInfo(f).Length; }
            catch { continue; }
            // A file qualifies once two ticks read the same non-zero size. Example: tick one reads
            // 0 and records it, tick two reads 3 MB and records it, tick three reads 3 MB again
            // and the file is taken.
            if (groessenVorher.TryGetValue(f, out long vorher) && vorher == groesse && groesse > 0)
                neu.Add(f);
            else
                groessenVorher[f] = groesse;
        }
        if (neu.Count == 0)
            return;
        // Taken files become known and their size record is dropped, so each file is handled once.
        foreach (string f in neu)
        {
            u.Bekannt.Add(f);
            groessenVorher.Remove(f);
        }
        // The known list goes to d.Sichern before the run starts.
        d.Sichern();
        Starten(neu.ToArray(),
            d.Vorgaben.FirstOrDefault(v => v.Id == u.Vorgabe) ?? d.Vorgaben[0]);
    }

    /// <summary>
    /// History page: totals, a table of runs, CSV export and clearing.
    /// </summary>
    UIElement VerlaufSeite()
    {
        StackPanel s = new();
        s.Children.Add(Titel("Verlauf"));
        s.Children.Add(Reihe(Kachel("Insgesamt gespart", Text.Bytes(d.GesamtGespart)),
            Kachel("Durchgänge", d.Verlauf.Count.ToString())));
        // Rows are projected to display strings; the percentage uses the same formula as the start
        // page and a dash when nothing was measured.
        DataGrid tabelle = new()
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            ItemsSource = d.Verlauf.Select(x => new
            {
                Datum = x.Datum.ToString("dd.MM.yyyy HH:mm"), x.Vorgabe, Fotos = x.Kleiner + x.Unveraendert + x.Fehler,
                Vorher = Text.Bytes(x.Vorher), Nachher = Text.Bytes(x.Nachher),
                Gespart = x.Vorher > 0 ? $"{Math.Round(100.0 * (1 - x.Nachher / (double)x.Vorher))} %" : "–",
            }).ToList(),
            MaxHeight = 360, Margin = new Thickness(0, 10, 0, 10),
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // Columns bind by property name, so each header must match a property of the anonymous row
        // type.
        foreach (string spalte in new[] { "Datum", "Vorgabe", "Fotos", "Vorher", "Nachher", "Gespart" })
            tabelle.Columns.Add(new DataGridTextColumn { Header = spalte, Binding = new Binding(spalte) });
        s.Children.Add(tabelle);
        s.Children.Add(Reihe(
            Knopf("Als CSV sichern …", "verlauf.csv", () =>
            {
                SaveFileDialog dg = new() { FileName = "IMAGEsize-Verlauf.csv", Filter = "CSV|*.csv" };
                if (dg.ShowDialog() != true)
                    return;
                List<string> zeilen = new()
                {
                    "Datum;Vorgabe;Kleiner;Unverändert;Fehler;Bytes vorher;Bytes nachher"
                };
                // Dates use the round-trip "o" format and fields are separated by semicolons.
                zeilen.AddRange(d.Verlauf.Select(x => $"{x.Datum:o};{x.Vorgabe};{x.Kleiner};{x.Unveraendert};{x.Fehler};{x.Vorher};{x.Nachher}"));
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllLines(dg.FileName, zeilen, Encoding.UTF8);
            }),
            Knopf("Verlauf löschen …", "verlauf.loeschen", () =>
            {
                // Only the run list is cleared; the overall saving stays.
                if (MessageBox.Show(this, "Alle Durchgänge werden von diesem Rechner gelöscht. Die Gesamtersparnis bleibt.",
                        "Verlauf löschen?", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    d.Verlauf.Clear();
                    Zeichnen();
                }
            })));
        return s;
    }

    UIElement EinstellungenSeite()
    {
        Einstellungen e = d.Einstellungen;
        StackPanel s = new();
        s.Children.Add(Titel("Einstellungen"));
        // Each box writes its setting directly without a redraw; HEIC conversion, opening the
        // folder and the replace question are read at the start or end of the next run.
        s.Children.Add(Haken("HEIC-Fotos in JPEG umwandeln (braucht die HEIF-Erweiterung von Windows)", "einst.heic", e.Heic,
            x => e.Heic = x));
        s.Children.Add(Haken("Fotos mit Content Credentials unverändert lassen", "einst.cc", e.InhaltsnachweisBehalten,
            x => e.InhaltsnachweisBehalten = x));
        s.Children.Add(Haken("Ordner öffnen, wenn ein Durchgang fertig ist", "einst.oeffnen", e.OrdnerOeffnen,
            x => e.OrdnerOeffnen = x));
        s.Children.Add(Haken("Vor dem Ersetzen von Originalen fragen", "einst.fragen", e.VorErsetzenFragen,
            x => e.VorErsetzenFragen = x));
        return s;
    }

    UIElement LizenzSeite()
    {
        StackPanel s = new() { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        // Title and explanation follow the license state; unknown states get the generic text.
        s.Children.Add(Titel(lizenz switch
        {
            "test" => "Testversion: noch " + (tage == 1 ? "1 Tag" : $"{tage} Tage"),
            "gekauft" => "IMAGEsize ist lizenziert",
            "test_vorbei" => "Die 14 Tage Testzeit sind vorbei",
            "pruefen" => "Lizenz bitte bestätigen",
            "updates_vorbei" => "Diese Version ist nicht in deiner Lizenz enthalten",
            _ => "Lizenz",
        }));
        s.Children.Add(Leise(lizenz switch
        {
            "test" => "Du kannst alle Funktionen kostenlos testen, auch das Lightroom-Plugin. Danach brauchst du eine Lizenz: 29 € einmalig mit einem Jahr Updates.",
            "gekauft" => "Gekauft. Diese Version läuft unbegrenzt. Die Lizenz gilt auf diesem Rechner.",
            "test_vorbei" => "Danke fürs Testen! Mit einer Lizenz arbeitest du sofort weiter, Vorgaben und Einstellungen bleiben.",
            "pruefen" => "IMAGEsize bestätigt die Lizenz mindestens alle 30 Tage online. Verbinde den Rechner mit dem Internet und klicke auf „Aktivieren“.",
            "updates_vorbei" => "Die Updates deiner Lizenz sind abgelaufen. Die Version davor läuft weiter, oder du kaufst eine neue Lizenz.",
            _ => "Gib deinen Lizenzschlüssel ein oder kaufe eine Lizenz.",
        }));
        // A purchased license shows its key read-only and offers signing off this machine, whose
        // reply is applied like any other.
        if (lizenz == "gekauft")
        {
            s.Children.Add(Ueber("Schlüssel"));
            s.Children.Add(new TextBox
            {
                Text = schluessel, IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"), MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left,
            });
            s.Children.Add(Reihe(Knopf("Diesen Rechner abmelden", "lizenz.abmelden", async () =>
            {
                LizenzUebernehmen(await Kern.Json("abmelden"));
            })));
        }
        else
        {
            // The buy button opens the shop page in the default browser through shell execute.
            s.Children.Add(Reihe(
                Knopf("Kaufen …", "lizenz.kaufen", () =>
                    Process.Start(new ProcessStartInfo("https://lizenzshop.example/kaufen") { UseShellExecute = true })),
                new TextBlock { Text = "29 € einmalig, mit einem Jahr Updates.",
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray }));
            s.Children.Add(Ueber("Schon gekauft? Schlüssel aus der E-Mail hier einfügen:"));
            TextBox feld = new()
            {
                FontFamily = new FontFamily("Consolas"),
                MinWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetAutomationId(feld, "lizenz.schluessel");
            s.Children.Add(feld);
            // Sends the pasted text as key and applies the reply, which redraws the page.
            s.Children.Add(Reihe(Knopf("Aktivieren", "lizenz.aktivieren", async () =>
            {
                LizenzUebernehmen(await Kern.Json("aktivieren", feld.Text));
            })));
        }
        if (lizenzMeldung != "")
            s.Children.Add(Leise(lizenzMeldung));
        s.Children.Add(Leise("Deine Fotos bleiben unverändert, auch ohne Lizenz. Die Lizenz gilt auch für das Lightroom-Plugin auf diesem Rechner."));
        // The back button only appears when the app is usable, so a locked app offers no way off
        // this page.
        if (Frei)
            s.Children.Add(Reihe(Knopf("Zurück", "lizenz.zurueck", () => Navigation.SelectedIndex = 0)));
        return s;
    }

    UIElement HilfeSeite()
    {
        StackPanel s = new() { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        // Renders two embedded text resources; a missing resource is skipped.
        foreach (string res in new[] { "IMAGEsize.hilfe.md", "IMAGEsize.CHANGELOG.md" })
        {
            using Stream? quelle = Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
            if (quelle == null)
                continue;
            // Minimal markdown: headings by level, bullets, table rows with separator rows
            // dropped, and plain text; bold and code markers are removed first, while prefixes are
            // tested on the unmodified line.
            foreach (string zeile in new StreamReader(quelle).ReadToEnd().Split('\n'))
            {
                string roh = zeile.TrimEnd();
                if (roh == "" || roh.StartsWith("|---"))
                    continue;
                string z = roh.Replace("**", "").Replace("`", "");
                if (roh.StartsWith("# "))
                    s.Children.Add(Titel(z[2..]));
                else if (roh.StartsWith("## "))
                    s.Children.Add(Ueber(z[3..]));
                else if (roh.StartsWith("### "))
                    s.Children.Add(new TextBlock { Text = z[4..], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
                else if (roh.StartsWith("- "))
                    s.Children.Add(new TextBlock { Text = "•  " + z[2..], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
                else if (roh.StartsWith('|'))
                    s.Children.Add(new TextBlock
                    {
                        Text = string.Join("   ", z.Trim('|').Split('|').Select(c => c.Trim())),
                        FontFamily = new FontFamily("Consolas"),
                    });
                else
                    s.Children.Add(new TextBlock { Text = Regex.Replace(z, @"\[([^\]]+)\]\([^)]+\)", "$1"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
            }
        }
        s.Children.Add(Reihe(Knopf("Zurück", "hilfe.zurueck", () => Navigation.SelectedIndex = 0)));
        return s;
    }

    /// <summary>Steuerung über Umgebungsvariablen:
    /// IMAGESIZE_VORGABE, IMAGESIZE_WASSERZEICHEN, IMAGESIZE_ABLEGEN, IMAGESIZE_ZUSTAND, IMAGESIZE_SNAPSHOT.</summary>
    void Automatik()
    {
        // A preset is only activated when its name matches exactly; otherwise the variable is
        // ignored.
        string? name = Environment.GetEnvironmentVariable("IMAGESIZE_VORGABE");
        if (name != null && d.Vorgaben.FirstOrDefault(v => v.Name == name) is { } vorgabe)
        {
            d.AktiveVorgabe = vorgabe.Id;
            Zeichnen();
        }
        string? wasserzeichen = Environment.GetEnvironmentVariable("IMAGESIZE_WASSERZEICHEN");
        // Replaces the watermark text of the stored settings.
        if (wasserzeichen != null)
            d.Wasserzeichen.Text = wasserzeichen;
        string? ablegen = Environment.GetEnvironmentVariable("IMAGESIZE_ABLEGEN");
        // Paths are comma separated and go through Ablegen, so all of its checks and the lock
        // apply.
        if (ablegen != null)
            Ablegen(ablegen.Split(','));
        string? zustand = Environment.GetEnvironmentVariable("IMAGESIZE_ZUSTAND");
        if (zustand != null)
        {
            // Every 500 ms the current state is written as JSON to the given file; write errors
            // are ignored and the next tick tries again.
            DispatcherTimer t = new() { Interval = TimeSpan.FromMilliseconds(500) };
            t.Tick += (_, _) =>
            {
                (long vorher, long nachher) = Summe();
                JsonObject j = new()
                {
                    ["seite"] = seite, ["laeuft"] = laeuft, ["gesamt"] = gesamt, ["nr"] = nr,
                    ["kleiner"] = Zahl("kleiner"), ["unveraendert"] = Zahl("unveraendert"),
                    ["vorhanden"] = Zahl("vorhanden"), ["fehler"] = Zahl("fehler"),
                    ["vorher"] = vorher, ["nachher"] = nachher, ["meldung"] = meldung,
                    ["vorgaben"] = new JsonArray(d.Vorgaben.Select(v => (JsonNode?)v.Name).ToArray()),
                    ["aktiveVorgabe"] = d.Aktiv.Name,
                    ["vorgabeGroessen"] = new JsonArray(d.Aktiv.Groessen.Select(g => (JsonNode?)g).ToArray()),
                    ["vorgabeWasserzeichen"] = d.Aktiv.Wasserzeichen,
                    ["groessen"] = new JsonArray(d.Groessen.Where(g => g.An).Select(g => (JsonNode?)g.Id).ToArray()),
                    ["groessenAlle"] = d.Groessen.Count,
                    ["heic"] = d.Einstellungen.Heic,
                    ["fragen"] = d.Einstellungen.VorErsetzenFragen,
                    ["verlauf"] = d.Verlauf.Count,
                    ["gesamtGespart"] = d.GesamtGespart,
                    ["lizenz"] = lizenz,
                };
                try
                {
                    File.WriteAllText(zustand, j.ToJsonString());
                }
                catch { }
            };
            t.Start();
        }
        string? ordner = Environment.GetEnvironmentVariable("IMAGESIZE_SNAPSHOT");
        if (ordner != null)
        {
            // Shows every list page and then the license and help pages, saving a PNG of each
            // before moving on, and closes the window after the last one.
            Directory.CreateDirectory(ordner);
            List<string> seiten = Seiten.Select(x => x.Id).Concat(new[] { "lizenz", "hilfe" }).ToList();
            int i = 0;
            // The first delay is 25 seconds when files were queued, otherwise 2; later ticks come
            // every 1.5 seconds.
            DispatcherTimer t = new()
            {
                Interval = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("IMAGESIZE_ABLEGEN") != null ? 25 : 2),
            };
            t.Tick += (_, _) =>
            {
                t.Interval = TimeSpan.FromSeconds(1.5);
                // Each tick first saves the page shown on the previous tick, e.g. the second tick
                // writes "01-start.png"; the tick after the last page saves it, then stops and
                // closes.
                if (i > 0)
                    Bild(Path.Combine(ordner, $"{i:00}-{seiten[i - 1]}.png"));
                if (i == seiten.Count)
                {
                    t.Stop();
                    Close();
                    return;
                }
                seite = seiten[i++];
                // License and help are not in Seiten, so they deselect the list; the explicit
                // redraw shows the page even when the selection does not change.
                Navigation.SelectedIndex = Array.FindIndex(Seiten, x => x.Id == seite);
                Zeichnen();
            };
            t.Start();
        }
    }

    /// <summary>Speichert den Fensterinhalt als PNG.</summary>
    void Bild(string datei)
    {
        // Sized to the window's actual size at 96 DPI, so one pixel equals one device-independent
        // unit.
        RenderTargetBitmap b = new((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        b.Render((Visual)Content);
        BitmapEncoder e = new PngBitmapEncoder();
        e.Frames.Add(BitmapFrame.Create(b));
        // File.Create overwrites an existing file of the same name.
        using (FileStream f = File.Create(datei))
            e.Save(f);
    }
}
