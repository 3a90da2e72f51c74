/*
 * Avalonia control that lets the user pick a camera device and capture mode, opens a capture on a
 * background thread and shows its newest frame, polled by a 150 ms dispatcher timer. RefreshAsync
 * lists the devices and restores the stored selection. ChooseModes fills the mode list, StartAsync
 * and StopAsync open and release the capture, and RenderAsync decodes frames for display. A
 * one-slot semaphore keeps opening and releasing from overlapping, and the busy, loading and
 * rendering flags stop re-entrant UI events. StateChanged lets a host re-read Selection,
 * HasCurrentFrame and Photograph.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace ElriTra.Camera;

sealed class CameraPreviewPanel : UserControl
{
    readonly ComboBox cameras = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    readonly ComboBox modes = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    readonly Button refresh = new() { Content = "Aktualisieren", Padding = new(10, 5) };
    readonly Button test = new() { Content = "Testbild starten", Padding = new(10, 5) };
    readonly Image image = new() { Stretch = Stretch.Uniform };
    readonly Grid preview;
    readonly TextBlock status = new() { Text = "Kamera auswählen und Testbild starten.", TextWrapping = TextWrapping.Wrap };
    readonly TextBlock placeholder = new() { Text = "Kamera ist ausgeschaltet", Foreground = Brushes.LightGray, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// One slot: StartAsync holds it while the capture opens and StopAsync waits for it before
    /// releasing, so a stop issued mid-open waits until that open finishes or is cancelled.
    /// </summary>
    readonly SemaphoreSlim operations = new(1);
    readonly bool autoStart;
    CameraSettings selection;
    /// <summary>
    /// Timeout source of an open in progress, published so StopAsync can cancel it.
    /// </summary>
    CancellationTokenSource? startup;
    CameraCapture? capture;
    CameraFrame? displayed;
    Bitmap? bitmap;
    /// <summary>
    /// loading mutes the SelectionChanged handlers while lists are filled in code, busy blocks
    /// refresh and start during long operations, rendering prevents overlapping decodes from timer
    /// ticks, closed stays set after CloseAsync, and loaded records that devices were listed once.
    /// </summary>
    bool loading, busy, rendering, closed, loaded;

    internal event Action? StateChanged;
    internal CameraSettings Selection => selection;
    /// <summary>
    /// A frame counts as current only if it was captured less than 3 seconds ago, e.g. 2.5 s old
    /// passes and 3 s old fails.
    /// </summary>
    internal bool HasCurrentFrame => capture?.LatestFrame is { } f && DateTime.UtcNow - f.CapturedAt < TimeSpan.FromSeconds(3);

    internal CameraPreviewPanel(CameraSettings selection, bool autoStart = false)
    {
        this.selection = selection;
        this.autoStart = autoStart;
        preview = new() { MinHeight = 160, Background = Brushes.Black };
        preview.Children.Add(image);preview.Children.Add(placeholder);
        Grid grid = new() { Margin = new(14) };
        grid.ColumnDefinitions = new("*,Auto");
        grid.RowDefinitions = new("Auto,Auto,Auto,Auto,*,Auto,Auto");
        grid.RowSpacing = 10;
        grid.ColumnSpacing = 8;
        grid.Children.Add(new TextBlock { Text = "Kamera", FontWeight = FontWeight.SemiBold });
        Grid.SetRow(cameras,1);grid.Children.Add(cameras);
        Grid.SetRow(refresh,1);Grid.SetColumn(refresh,1);grid.Children.Add(refresh);
        DockPanel mode=new();
        TextBlock modeLabel=new(){Text="Auflösung",Margin=new(0,0,10,0),VerticalAlignment=Avalonia.Layout.VerticalAlignment.Center};
        DockPanel.SetDock(modeLabel,Dock.Left);
        mode.Children.Add(modeLabel);mode.Children.Add(modes);
        Grid.SetRow(mode,2);Grid.SetColumnSpan(mode,2);grid.Children.Add(mode);
        Grid.SetRow(status,3);Grid.SetColumnSpan(status,2);grid.Children.Add(status);
        Grid.SetRow(preview,4);Grid.SetColumnSpan(preview,2);grid.Children.Add(preview);
        Grid.SetRow(test,5);grid.Children.Add(test);
        TextBlock hint = new TextBlock { Text = "Die Vorschau bleibt lokal. Ohne gespeicherte Auswahl wird die höchste Auflösung verwendet; fotografiert wird in der ausgewählten Auflösung. Text möglichst scharf, gerade und ohne Spiegelungen vor die Kamera halten.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray };
        Grid.SetRow(hint, 6);Grid.SetColumnSpan(hint,2);grid.Children.Add(hint);
        Content = grid;
        cameras.ItemTemplate = new FuncDataTemplate<CameraDevice>((d,_)=>new TextBlock{Text=d?.Name,TextWrapping=TextWrapping.Wrap});
        modes.ItemTemplate = new FuncDataTemplate<CameraMode>((m,_)=>new TextBlock{Text=m?.Label});
        Avalonia.Automation.AutomationProperties.SetName(cameras,"Kamera auswählen");
        Avalonia.Automation.AutomationProperties.SetName(modes,"Kameraauflösung auswählen");
        refresh.Click+=async(_,_)=>await RefreshAsync();
        test.Click+=async(_,_)=>{ if(capture is null)await StartAsync();else await StopAsync(); };
        // The running capture belongs to the previous device, so it is stopped before the mode
        // list is rebuilt.
        cameras.SelectionChanged+=async(_,_)=>{ if(loading)return;await StopAsync();ChooseModes();if(autoStart)await StartAsync(); };
        // Stores the device id and the mode id (null when no mode is selected) as the new
        // selection, then restarts only in auto-start mode.
        modes.SelectionChanged+=async(_,_)=>{ if(loading)return;this.selection=new((cameras.SelectedItem as CameraDevice)?.Id,modes.SelectedItem as CameraMode is {Id:var id}?id:null);await StopAsync();if(autoStart)await StartAsync(); };
        // The first UpdateControls runs with empty lists, so the test button starts disabled.
        timer.Tick+=async(_,_)=>await RenderAsync();UpdateControls();
    }

    internal void AddPreviewOverlay(Control control) => preview.Children.Add(control);


    void ChooseModes()
    {
        loading=true;var d=cameras.SelectedItem as CameraDevice;
        // The stored mode is reused only for the stored device; otherwise the device's first
        // listed mode is chosen.
        string? preferred=d?.Id==selection.DeviceId?selection.Mode:null;
        modes.ItemsSource=d?.Modes;
        modes.SelectedItem=d?.Modes.FirstOrDefault(m=>m.Id==preferred)??d?.Modes.FirstOrDefault();
        // Rewrites the selection to the mode actually chosen, so a stored mode the device lacks is
        // replaced; with no device the selection is kept.
        if(d is not null)selection=new(d.Id,(modes.SelectedItem as CameraMode)?.Id);
        loading=false;UpdateControls();
    }

    internal async Task RefreshAsync()
    {
        // Stops any capture before the device list it came from is replaced.
        if(closed||busy)return;await StopAsync();busy=loading=true;UpdateControls();status.Text="Kameras werden gesucht …";
        try
        {var found=await Task.Run(CameraCapture.EnumerateDevices);if(closed)return;loaded=true;cameras.ItemsSource=found;
            // Without a stored device the first one found is taken; a stored device that is absent
            // leaves nothing selected, which selects the "not connected" message below.
            cameras.SelectedItem=selection.DeviceId is null?found.FirstOrDefault():found.FirstOrDefault(d=>d.Id==selection.DeviceId);
            ChooseModes();status.Text=found.Count==0?"Keine Kamera gefunden. Bitte Kamera anschließen und aktualisieren.":cameras.SelectedItem is null?"Die gespeicherte Kamera ist nicht angeschlossen. Bitte eine Kamera auswählen.":"Kamera bereit. Die Auflösungen sind nach Bildgröße sortiert.";
        }
        catch(Exception ex){ShowError(ex);}
        finally{busy=loading=false;UpdateControls();if(autoStart&&!closed)await StartAsync();}
    }

    internal async Task ShowAsync()
    {
        // Devices are listed only on the first call; later calls keep the existing list.
        if(!loaded)await RefreshAsync();
    }

    async Task StartAsync()
    {
        if(closed||busy||cameras.SelectedItem is not CameraDevice camera||modes.SelectedItem is not CameraMode mode)return;
        // The 20-second timeout bounds how long opening may block. It is disposed when the
        // method returns, after the finally block has cleared startup.
        busy=true;UpdateControls();status.Text="Kamera wird geöffnet …";using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Published before waiting on the semaphore, so a StopAsync can cancel this start even
        // while it is still queued.
        startup=timeout;
        await operations.WaitAsync();
        try
        {
            // Re-checked after acquiring, because a stop or close may have cancelled while this
            // call waited.
            if(closed||timeout.IsCancellationRequested)return;
            capture=await Task.Run(()=>CameraCapture.StartAsync(camera,mode,timeout.Token));
            // An open that completes after cancellation or close is released at once instead of
            // being shown.
            if(closed||timeout.IsCancellationRequested){await ReleaseAsync();return;}
            placeholder.IsVisible=false;
            status.Text="Livebild · "+mode.Label;
            // The timer starts only after capture is set, since RenderAsync returns early without
            // one.
            timer.Start();
        }
        catch(Exception ex)
        {
            if(!closed)ShowError(ex);
            await ReleaseAsync();
        }
        finally
        {
            startup=null;
            operations.Release();
            busy=false;
            UpdateControls();
        }
    }

    async Task RenderAsync()
    {
        if(rendering||closed)return;
        if(capture is null)return;
        // An error reported by the capture stops the preview before the message is shown.
        if(capture.Error is { } capturedError){await StopAsync();ShowError(capturedError);return;}
        if(capture.LatestFrame is not { } frame)return;
        if(!HasCurrentFrame)
        {
            // The last bitmap stays on screen and the timer keeps polling.
            status.Text="Kein aktuelles Kamerabild. Bitte Verbindung prüfen und den Test neu starten.";
            StateChanged?.Invoke();
            return;
        }
        if(frame==displayed)return;
        rendering=true;
        // Kept so a decode that finishes after the capture was stopped or replaced can be
        // discarded.
        var source=capture;
        try
        {
            // Decoding, scaled to 1000 px wide, runs off the UI thread.
            var decoded=await Task.Run(()=>{using var stream=new MemoryStream(frame.Image);return Bitmap.DecodeToWidth(stream,1000,Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);});
            if(closed||!ReferenceEquals(capture,source))
            {
                decoded.Dispose();
                return;
            }
            // The new bitmap is shown before the old one is disposed, so the image never points at
            // a disposed bitmap.
            var old=bitmap;
            bitmap=decoded;
            image.Source=decoded;
            old?.Dispose();
            displayed=frame;
        }
        catch(Exception ex){await StopAsync();ShowError(ex);}
        finally{rendering=false;StateChanged?.Invoke();}
    }

    /// <summary>
    /// Returns the encoded bytes of the latest frame at capture resolution, not the scaled preview,
    /// and null when no current frame exists.
    /// </summary>
    internal byte[]? Photograph()=>HasCurrentFrame?capture?.LatestFrame?.Image:null;
    async Task ReleaseAsync()
    {
        // The field is cleared before awaiting, so later callers find nothing to dispose; dispose
        // failures are only logged so stopping continues.
        var old=capture;capture=null;
        if(old is not null)
        {
            try{await old.DisposeAsync();}catch(Exception ex){DiagnosticLog.Exception("camera.stop.error",ex);}
        }
    }

    internal async Task StopAsync()
    {
        // Cancelling first lets a pending open give up instead of making this wait run up to its
        // 20-second timeout.
        startup?.Cancel();
        timer.Stop();
        await operations.WaitAsync();
        try{await ReleaseAsync();}
        finally{operations.Release();}
        image.Source=null;bitmap?.Dispose();bitmap=null;displayed=null;placeholder.IsVisible=true;status.Text="Kamera ist ausgeschaltet.";UpdateControls();
    }

    /// <summary>
    /// closed is set before stopping so any refresh, start or render still in flight bails out.
    /// </summary>
    internal async Task CloseAsync(){closed=true;await StopAsync();}

    void ShowError(Exception ex)
    {
        DiagnosticLog.Exception("camera.error",ex);
        status.Text="Kamera konnte kein Bild liefern. Bitte Kamera, ausgewählte Auflösung und den Kamerazugriff für Desktop-Apps prüfen. Gegebenenfalls eine andere Auflösung wählen oder andere Kamera-Apps schließen.";
        StateChanged?.Invoke();
    }

    void UpdateControls()
    {
        refresh.IsEnabled=modes.IsEnabled=cameras.IsEnabled=!closed&&!busy;
        test.IsEnabled=!closed&&!busy&&cameras.SelectedItem is CameraDevice&&modes.SelectedItem is CameraMode;
        // The label reflects whether a capture object exists, with separate wording for auto-start
        // mode.
        test.Content=capture is null?(autoStart?"Vorschau starten":"Testbild starten"):"Vorschau stoppen";
        StateChanged?.Invoke();
    }
}
