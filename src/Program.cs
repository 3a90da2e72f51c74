using Avalonia;

namespace ElriTra;

/// <summary>Classic desktop entry point.</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The elevated helper runs before logging and single-instance handling and never opens a
        // window.
        if (OperatingSystem.IsWindows() && args is { Length: >= 1 } && args[0] == "--elevated-writer")
            return ElevatedWriter.Serve(args);

        DiagnosticLog.Write("app.start", "starting (Avalonia)");
        // Logs crashes that escape every other handler.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            if (error.ExceptionObject is Exception exception)
                DiagnosticLog.Exception("app.unhandled.error", exception);
        };
        // Screenshot automation needs a fresh instance; a normal launch defers to the running one.
        if (args is not { Length: >= 1 } || args[0] != "--screenshot")
        {
            // Passes the arguments to a running instance, waiting up to 10000 ms; on success this
            // process exits at once.
            if (SingleInstance.TryHandOff(args, 10000))
            {
                DiagnosticLog.Stop();
                return 0;
            }
        }
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Stops the log even if the UI throws while starting or running.
            DiagnosticLog.Stop();
        }
    }

    /// <summary>Avalonia builder (public so the Designer can view the UI).</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}
