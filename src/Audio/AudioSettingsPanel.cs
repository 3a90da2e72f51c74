/*
 * Builds the Avalonia settings page where the user picks a microphone, checks its input level, and
 * sets two dictation options that are read back through the properties. RefreshAsync lists devices
 * on a worker thread and fills the combo box. ToggleTestAsync opens a capture for the chosen
 * device, and a 50 ms timer polls its peak to drive the meter, text and colour. StopAsync tears
 * the capture down, and CloseAsync marks the panel closed first so that any refresh or start still
 * in flight drops its result. The flags loading, starting and closed, together with capture,
 * decide in UpdateControls which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Automation;
using Avalonia.Layout;

namespace ElriTra.Audio;

/// <summary>The Audio page: microphone selection plus a non-destructive input meter.</summary>
internal sealed class AudioSettingsPanel : UserControl
{
    private readonly ComboBox microphones = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button refresh = new() { Content = "Aktualisieren", Padding = new Thickness(12, 5) };
    private readonly Button test = new() { Content = "Test starten", Padding = new Thickness(12, 5), IsEnabled = false };
    /// <summary>
    /// The bar spans 0 to 60 so that dBFS values from −60 to 0 can be shown by adding 60 to them.
    /// </summary>
    private readonly ProgressBar meter = new() { Minimum = 0, Maximum = 60, Height = 22, Foreground = Brushes.ForestGreen };
    private readonly TextBlock level = new() { Text = "Kein Signal", HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock status = new() { Text = "Mikrofone werden geladen …", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock signal = new() { Text = "Test ist ausgeschaltet.", TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox stopDictationOnEdit = new() { Content = "Diktat bei eigenen Textänderungen beenden" };
    private readonly CheckBox intelligent = new() { Content = "Intelligentes Diktat – Korrekturen und Bearbeitungsaufträge verstehen" };
    /// <summary>
    /// Each tick lowers the held level by at most 3 dB, so a silenced meter falls at 60 dB per
    /// second.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private MicrophoneCapture? capture;
    private string? selectedId;
    private bool loading;
    private bool starting;
    private bool closed;
    /// <summary>
    /// Token for start attempts: every StopAsync and every start increments it, and a start whose
    /// saved number no longer matches is discarded.
    /// </summary>
    private int generation;
    /// <summary>
    /// Peak-hold level in dBFS that the meter shows; −60 is its resting floor.
    /// </summary>
    private double displayedDb = -60;
    /// <summary>
    /// The meter stays red until this moment, which is set 800 ms after a near-full-scale peak.
    /// </summary>
    private DateTime clippingUntil;

    /// <summary>
    /// Null stands for the Windows default microphone.
    /// </summary>
    internal string? SelectedMicrophoneId => selectedId;
    internal bool IntelligentDictation => intelligent.IsChecked == true;
    internal bool StopDictationOnEdit => stopDictationOnEdit.IsChecked == true;

    /// <summary>
    /// Only builds the layout and wires events; the device list stays empty and Test stays disabled
    /// until RefreshAsync runs.
    /// </summary>
    internal AudioSettingsPanel(string? microphoneId, bool stopOnEdit = false, bool smart = false)
    {
        selectedId = microphoneId;
        stopDictationOnEdit.IsChecked = stopOnEdit;
        intelligent.IsChecked = smart;
        var root = new StackPanel { Margin = new Thickness(14), Spacing = 12 };
        root.Children.Add(new TextBlock { Text = "Mikrofon", FontWeight = FontWeight.SemiBold });
        microphones.ItemTemplate = new FuncDataTemplate<DeviceChoice>((item, _) => new TextBlock { Text = item?.Label, TextWrapping = TextWrapping.Wrap });
        AutomationProperties.SetName(microphones, "Mikrofon auswählen");
        var mic = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
        mic.Children.Add(microphones);
        Grid.SetColumn(refresh, 1);
        mic.Children.Add(refresh);
        root.Children.Add(mic);
        root.Children.Add(status);
        root.Children.Add(new TextBlock { Text = "Eingangspegel", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        AutomationProperties.SetName(meter, "Mikrofon-Eingangspegel in dBFS von −60 bis 0");
        root.Children.Add(meter);
        var scale = new Grid { ColumnDefinitions = new("*,*,*"), Margin = new Thickness(0, -8, 0, 0) };
        scale.Children.Add(new TextBlock { Text = "−60 dBFS", Foreground = Brushes.Gray });
        var middle = new TextBlock { Text = "−30", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(middle, 1);
        scale.Children.Add(middle);
        Grid.SetColumn(level, 2);
        scale.Children.Add(level);
        root.Children.Add(scale);
        root.Children.Add(signal);
        root.Children.Add(test);
        root.Children.Add(new TextBlock {
            Text = "Zum Testen sprechen. Grün: Signal vorhanden · Gelb: laut · Rot: Übersteuerungsgefahr. Der Test verwendet das gewählte Mikrofon lokal; es wird nichts gespeichert oder an OpenAI gesendet.",
            TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(53, 84, 111))
        });
        root.Children.Add(new TextBlock { Text = "Diktat", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        root.Children.Add(intelligent);
        root.Children.Add(new TextBlock {
            Text = "Setzt gesprochene Satzzeichen, Korrekturen und Formatierungswünsche um und fragt bei fehlenden Angaben nach. Verwendet das Chat-/Textmodell und den aktuellen Dokumenttext als Kontext. Änderungen erscheinen direkt im Text.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray
        });
        root.Children.Add(stopDictationOnEdit);
        root.Children.Add(new TextBlock {
            Text = "Ausgeschaltet: Während des Diktats können Sie tippen und Text bearbeiten. Manuell bearbeitete Diktatabschnitte werden danach nicht mehr automatisch korrigiert. Gilt auch für eigene KI-Anweisungen.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(53, 84, 111))
        });
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        refresh.Click += async (_, _) => await RefreshAsync();
        test.Click += async (_, _) => await ToggleTestAsync();
        microphones.SelectionChanged += async (_, _) =>
        {
            // RefreshAsync replaces ItemsSource and SelectedItem while loading is set, and this
            // guard keeps those programmatic changes from counting as a user choice.
            if (loading || microphones.SelectedItem is not DeviceChoice choice) return;
            selectedId = choice.Id;
            // A running test belongs to the previous device, so it is stopped.
            await StopAsync();
            status.Text = choice.Available ? "Mikrofon ausgewählt. Mit „Speichern“ übernehmen." : "Dieses Mikrofon ist nicht angeschlossen. Bitte ein anderes auswählen oder die Liste aktualisieren.";
            UpdateControls();
        };
        timer.Tick += async (_, _) =>
        {
            if (!OperatingSystem.IsWindows()) return;
            var current = capture;
            if (current is null) return;
            // The capture ended on its own, either normally or with an error.
            if (current.IsStopped)
            {
                // The error is taken from the local reference, which still holds the capture after
                // StopAsync clears the field.
                var error = current.Error;
                await StopAsync();
                // This replaces the generic message that StopAsync has just written.
                status.Text = error is null ? "Mikrofontest beendet." : "Der Mikrofontest wurde unterbrochen. Bitte Gerät und Mikrofonzugriff prüfen und die Liste aktualisieren.";
                if (error is not null) DiagnosticLog.Exception("audio.capture.error", error);
                return;
            }
            var peak = current.TakePeak();
            var instant = AudioLevel.Decibels(peak);
            // Rises at once but falls slowly: if the held level is −10 and the input drops to −40,
            // the meter shows −13, −16 and so on until it meets −40.
            displayedDb = Math.Max(instant, displayedDb - 3.0);
            if (peak >= 0.98f) clippingUntil = DateTime.UtcNow.AddMilliseconds(800);
            meter.Value = displayedDb + 60;
            bool clipping = DateTime.UtcNow < clippingUntil;
            // Example: a held level of −8 with no clipping is above −12 but not above −3, so the
            // bar turns yellow.
            meter.Foreground = clipping || displayedDb > -3 ? Brushes.Firebrick : displayedDb > -12 ? Brushes.Goldenrod : Brushes.ForestGreen;
            // At the −60 floor the text reads as an upper bound and not as a measurement.
            level.Text = displayedDb <= -60 ? "≤ −60 dBFS" : $"{displayedDb:0} dBFS";
            signal.Text = clipping ? "Signal zu laut – Mikrofonpegel reduzieren oder etwas weiter weg sprechen." : displayedDb > -50 ? "Signal vorhanden – Mikrofon empfängt Ton." : "Sehr leise oder still – bitte sprechen und gegebenenfalls die Stummschaltung prüfen.";
        };
    }

    internal async Task RefreshAsync()
    {
        // Ignores re-entry, so refreshes never overlap, and does nothing after the panel is
        // closed.
        if (closed || loading) return;
        loading = true;
        // Stops the test before listing devices, because the list may no longer contain the tested
        // device.
        await StopAsync();
        UpdateControls();
        if (!OperatingSystem.IsWindows())
        {
            status.Text = "Mikrofonauswahl und Pegeltest sind derzeit unter Windows verfügbar.";
            loading = false;
            // Refresh stays disabled here; nothing in this class re-enables it on a platform other
            // than Windows.
            refresh.IsEnabled = false;
            return;
        }
        try
        {
            var devices = await Task.Run(MicrophoneCapture.EnumerateDevices);
            // Drops the result if the panel closed during enumeration; finally still clears
            // loading but skips UpdateControls.
            if (closed) return;
            var defaultDevice = devices.FirstOrDefault(d => d.IsDefault);
            // The first entry has a null Id for the system default and is available only when
            // Windows reports a default device.
            var choices = new List<DeviceChoice> { new(null, defaultDevice is null ? "Windows-Standardmikrofon (nicht verfügbar)" : "Windows-Standardmikrofon · " + defaultDevice.Name, defaultDevice is not null) };
            choices.AddRange(devices.Select(d => new DeviceChoice(d.Id, d.Name + (d.IsDefault ? " (Standard)" : ""), true)));
            // A saved device that is missing is kept as an unavailable entry, so the stored choice
            // stays selected and visible.
            if (selectedId is not null && choices.All(d => d.Id != selectedId)) choices.Add(new DeviceChoice(selectedId, "Gespeichertes Mikrofon (nicht angeschlossen)", false));
            microphones.ItemsSource = choices;
            // First cannot fail: a null id matches the default entry, and any other id matches
            // either a listed device or the entry added above.
            microphones.SelectedItem = choices.First(d => d.Id == selectedId);
            status.Text = devices.Count == 0 ? "Keine aktiven Mikrofone gefunden. Bitte ein Mikrofon anschließen und die Liste aktualisieren." : $"{devices.Count} Aufnahmegerät(e) gefunden. Zum Prüfen „Test starten“ anklicken.";
            if (devices.Count != 0 && microphones.SelectedItem is DeviceChoice current && !current.Available)
                status.Text = "Das gewählte Mikrofon ist nicht verfügbar. Bitte ein anderes auswählen.";
        }
        catch (Exception ex)
        {
            // The previous ItemsSource is left in place when listing fails.
            status.Text = "Mikrofone konnten nicht geladen werden. Bitte Geräte und Windows-Mikrofonzugriff prüfen.";
            DiagnosticLog.Exception("audio.devices.error", ex);
        }
        finally
        {
            // Runs on every path, including an early return after the panel closed.
            loading = false;
            if (!closed) UpdateControls();
        }
    }

    private async Task ToggleTestAsync()
    {
        // The same button both starts and stops the test.
        if (capture is not null) { await StopAsync(); return; }
        // Only an available device can be tested, and only one start may be pending at a time.
        if (closed || starting || !OperatingSystem.IsWindows() || microphones.SelectedItem is not DeviceChoice { Available: true } choice) return;
        starting = true;
        // If StopAsync runs while the device is opening, generation moves on and this attempt no
        // longer matches.
        int attempt = ++generation;
        UpdateControls();
        status.Text = "Mikrofon wird geöffnet …";
        try
        {
            // The platform check is repeated inside the lambda because the delegate runs on its
            // own thread.
            var started = await Task.Run(() => { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); return MicrophoneCapture.Start(choice.Id); });
            // A stop or close happened during the open, so the new capture is disposed at once
            // instead of being left running with no timer.
            if (closed || generation != attempt) { await started.DisposeAsync(); return; }
            capture = started;
            clippingUntil = DateTime.MinValue;
            status.Text = "Mikrofontest läuft – bitte sprechen.";
            timer.Start();
        }
        catch (Exception exception)
        {
            // Stale attempts log the error without overwriting the status of a newer state.
            if (!closed && generation == attempt) status.Text = "Mikrofon konnte nicht gestartet werden. Bitte die Stummschaltung, das Gerät und unter Windows → Datenschutz → Mikrofon den Zugriff für Desktop-Apps prüfen.";
            DiagnosticLog.Exception("audio.start.error", exception);
        }
        finally { starting = false; if (!closed) UpdateControls(); }
    }

    internal async Task StopAsync()
    {
        // Invalidates any start still in flight before anything else is reset.
        generation++;
        timer.Stop();
        var current = capture;
        // The field is cleared before the await, so the timer and the toggle see the test as
        // stopped right away.
        capture = null;
        displayedDb = -60;
        meter.Value = 0;
        level.Text = "Kein Signal";
        signal.Text = "Test ist ausgeschaltet.";
        status.Text = "Mikrofontest beendet.";
        UpdateControls();
        // If no capture was running, only the display is reset.
        if (current is null || !OperatingSystem.IsWindows()) return;
        try { await current.DisposeAsync(); }
        catch (Exception exception) { DiagnosticLog.Exception("audio.stop.error", exception); }
    }

    /// <summary>
    /// closed is set before stopping so that a pending refresh or start sees it and returns without
    /// touching the UI.
    /// </summary>
    internal async Task CloseAsync()
    {
        closed = true;
        await StopAsync();
    }

    private void UpdateControls()
    {
        // Every control is locked while loading or starting, and stays locked for good once the
        // panel is closed.
        refresh.IsEnabled = !closed && !loading && !starting;
        microphones.IsEnabled = !closed && !loading && !starting;
        test.IsEnabled = !closed && !loading && !starting && microphones.SelectedItem is DeviceChoice { Available: true };
        // The label follows capture, so it reads Test stoppen only while a capture is running.
        test.Content = capture is null ? "Test starten" : "Test stoppen";
    }

    /// <summary>
    /// A null Id is the Windows default; Available is false for a device that is not connected or a
    /// missing default, and such entries cannot be tested.
    /// </summary>
    private sealed record DeviceChoice(string? Id, string Label, bool Available);
}
