using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ElriTra.Tests.TestApp))]
// Several tests set the program's static settings (AI model, token budget, auto-closing); they must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriTra.Tests;

/// <summary>The program's own application, headless; Skia draws, so bitmaps decode and encode for real.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
