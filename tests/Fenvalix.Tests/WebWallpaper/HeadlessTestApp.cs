using Avalonia;
using Avalonia.Headless;

// Assembly-wide: every [AvaloniaFact] in the tests assembly runs in this headless application.
[assembly: AvaloniaTestApplication(typeof(Fenvalix.Tests.WebWallpaper.HeadlessTestApp))]

namespace Fenvalix.Tests.WebWallpaper;

public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
