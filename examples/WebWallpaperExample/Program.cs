/*
 * Main turns its single argument into session options and creates the session before Avalonia
 * starts. The session goes through ExampleApp to ExampleWindow and is disposed synchronously once
 * the desktop lifetime returns. The window starts the session when it opens and shows the running
 * count of FrameReady calls, or the start failure in its place. The exit code is the lifetime's
 * own, or 2 for a wrong number of arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Fenvalix.WebWallpaper;
using Fenvalix.WebWallpaper.Abstractions;

namespace WebWallpaperExample;

/// <summary>
/// Starts a web wallpaper session for a web project folder (with index.html) or an http(s) URL and
/// shows how many frames it delivered, or why it could not start; a button opens the Spotify
/// sign-in dialog and shows its outcome.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: WebWallpaperExample <web project folder with index.html | http(s) URL>");
            return 2;
        }

        // The session is created before the app runs so that the finally below disposes it whether
        // the app returns normally or throws.
        var session = CefWebWallpaperSessionActivator.CreateSession(BuildOptions(args[0]));
        try
        {
            return AppBuilder.Configure(() => new ExampleApp(args[0], session))
                .UsePlatformDetect()
                .WithInterFont()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Main is synchronous, so disposal blocks here until the session's asynchronous
            // cleanup finishes.
            session.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    private static WebWallpaperSourceOptions BuildOptions(string source)
    {
        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new WebWallpaperSourceOptions
            {
                ProjectKind = WebWallpaperProjectKind.Url,
                StartUrl = source,
                OutputWidth = 1280,
                OutputHeight = 720,
                TargetFrameRate = 30
            };
        }

        // A relative folder argument resolves against the current directory, so index.html is
        // joined to an absolute root.
        var rootPath = Path.GetFullPath(source);
        return new WebWallpaperSourceOptions
        {
            ProjectKind = WebWallpaperProjectKind.WebProject,
            ProjectRootPath = rootPath,
            EntryFilePath = Path.Combine(rootPath, "index.html"),
            OutputWidth = 1280,
            OutputHeight = 720,
            TargetFrameRate = 30
        };
    }
}

internal sealed class ExampleApp(string source, IWebWallpaperSession session) : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // The window, and with it the session start, exists only under the classic desktop
        // lifetime, which Main uses.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new ExampleWindow(source, session);
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal sealed class ExampleWindow : Window
{
    private readonly IWebWallpaperSession session;
    private readonly TextBlock statusText = new() { Text = "Starting...", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock signInText = new() { TextWrapping = TextWrapping.Wrap };
    private long frameCount;

    public ExampleWindow(string source, IWebWallpaperSession session)
    {
        this.session = session;
        Title = "Web wallpaper example";
        Width = 640;
        Height = 260;
        var signInButton = new Button { Content = "Sign in to Spotify" };
        signInButton.Click += async (_, _) => await SignInAsync();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = $"Source: {source}", TextWrapping = TextWrapping.Wrap },
                statusText,
                signInButton,
                signInText
            }
        };

        // Frames arrive on the browser's thread; the count is shown on the UI thread.
        session.FrameReady += (_, in _) =>
        {
            // Interlocked keeps the count exact while StartAsync reads it on the UI thread; each
            // post carries the count at that moment, so the third frame posts "Running: 3 frames
            // received."
            var count = Interlocked.Increment(ref frameCount);
            Dispatcher.UIThread.Post(() => statusText.Text = $"Running: {count} frames received.");
        };
        // StartAsync catches its own exceptions, so nothing escapes this async handler.
        Opened += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            await session.StartAsync();
            // Shows the count so far once the start completes; later posts from FrameReady
            // overwrite this text.
            statusText.Text = $"Running: {Interlocked.Read(ref frameCount)} frames received.";
        }
        catch (Exception exception)
        {
            // The exception type name is shown with the message, e.g. "Start failed:
            // ArgumentException: ...".
            statusText.Text = $"Start failed: {exception.GetType().Name}: {exception.Message}";
        }
    }

    private async Task SignInAsync()
    {
        var cookie = await CefSpotifyLoginDialogActivator.ShowDialogAsync(
            this,
            "Sign in to Spotify",
            "Sign in to Spotify below, then press Confirm.",
            "Confirm",
            "Cancel");

        // The cookie is a credential: only whether one was captured is shown.
        signInText.Text = cookie switch
        {
            null => "Spotify sign-in cancelled.",
            "" => "Spotify sign-in: no cookie captured.",
            _ => "Spotify sign-in: session cookie captured."
        };
    }
}
