/*
 * Shows a resizable dialog window with a prompt at the top, an embedded sign-in browser in the
 * middle, and cancel and confirm buttons at the bottom. The window's close result carries the
 * outcome. Cancel closes with null. Confirm asks the browser host for a cookie and closes with
 * that string, or with an empty string when none comes back or the lookup throws. Button looks are
 * switched by hand through pointer events. The browser host is created with the window and
 * released through DisposeAsync, which the owner has to call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenvalix.WebWallpaper;

internal sealed class SpotifyLoginWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// These brushes give the two button looks: the neutral cancel look and the blue primary
    /// confirm look. Because they are static, every window instance shares them.
    /// </summary>
    private static readonly IBrush DialogButtonForeground = Brushes.White;
    private static readonly IBrush DialogButtonBackground = new SolidColorBrush(Color.Parse("#1E2B36"));
    private static readonly IBrush DialogButtonHoverBackground = new SolidColorBrush(Color.Parse("#243341"));
    private static readonly IBrush DialogButtonPressedBackground = new SolidColorBrush(Color.Parse("#18232C"));
    private static readonly IBrush DialogButtonBorder = new SolidColorBrush(Color.Parse("#44FFFFFF"));
    private static readonly IBrush DialogButtonHoverBorder = new SolidColorBrush(Color.Parse("#77FFFFFF"));
    private static readonly IBrush DialogPrimaryBackground = new SolidColorBrush(Color.Parse("#2D90D6"));
    private static readonly IBrush DialogPrimaryHoverBackground = new SolidColorBrush(Color.Parse("#39A0EC"));
    private static readonly IBrush DialogPrimaryPressedBackground = new SolidColorBrush(Color.Parse("#237DBA"));
    private static readonly IBrush DialogPrimaryBorder = new SolidColorBrush(Color.Parse("#7AD0FF"));
    private static readonly IBrush DialogPrimaryHoverBorder = new SolidColorBrush(Color.Parse("#A4E0FF"));
    /// <summary>
    /// Created in the constructor and placed in the middle grid row; the confirm handler reads the
    /// cookie from it, and DisposeAsync releases it.
    /// </summary>
    private readonly SpotifyLoginBrowserHost browserHost;

    public SpotifyLoginWindow(
        string title,
        string promptText,
        string confirmText,
        string cancelText)
    {
        Title = title;
        // The window starts at 1120 by 760 and can be resized down to 960 by 640, which leaves
        // room for the embedded sign-in page.
        Width = 1120;
        Height = 760;
        MinWidth = 960;
        MinHeight = 640;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#111827"));
        browserHost = new SpotifyLoginBrowserHost();

        var promptTextBlock = new TextBlock
        {
            Text = promptText,
            Foreground = Brushes.White,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        var confirmButton = CreateActionButton(
            confirmText,
            DialogPrimaryBackground,
            DialogPrimaryHoverBackground,
            DialogPrimaryPressedBackground,
            DialogPrimaryBorder,
            DialogPrimaryHoverBorder);
        confirmButton.Click += ConfirmButton_OnClick;
        var cancelButton = CreateActionButton(
            cancelText,
            DialogButtonBackground,
            DialogButtonHoverBackground,
            DialogButtonPressedBackground,
            DialogButtonBorder,
            DialogButtonHoverBorder);
        // Null marks a cancel, which is distinct from the empty string that confirm returns when
        // no cookie is obtained.
        cancelButton.Click += (_, _) => Close(null);
        // Cancel is added first so that it sits to the left of confirm in the right-aligned
        // horizontal panel.
        actionPanel.Children.Add(cancelButton);
        actionPanel.Children.Add(confirmButton);

        var browserBorder = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.Parse("#334155")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = browserHost
        };
        Grid.SetRow(browserBorder, 1);

        var actionBorder = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 12, 0, 0),
            Child = actionPanel
        };
        Grid.SetRow(actionBorder, 2);

        // With "Auto,*,Auto", the prompt and the buttons take their natural height and the browser
        // gets all remaining space; the prompt has no row set, so it stays in row 0.
        var rootGrid = new Grid
        {
            Margin = new Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                promptTextBlock,
                browserBorder,
                actionBorder
            }
        };

        Content = rootGrid;
        Opened += SpotifyLoginWindow_OnOpened;
    }

    private async void SpotifyLoginWindow_OnOpened(
        object? sender,
        EventArgs e)
    {
        await Task.Yield();
    }

    private async void ConfirmButton_OnClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The handler is async void, so every failure is caught here and turned into an empty
        // result instead of escaping the event.
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where Close has to run.
            var cookie = await browserHost.TryGetSpotifyCookieAsync().ConfigureAwait(true);
            Close(cookie ?? string.Empty);
        }
        catch
        {
            Close(string.Empty);
        }
    }

    private static Button CreateActionButton(
        string text,
        IBrush normalBackground,
        IBrush hoverBackground,
        IBrush pressedBackground,
        IBrush normalBorder,
        IBrush hoverBorder)
    {
        var button = new Button
        {
            Content = text,
            Width = 108,
            Height = 36,
            Padding = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = DialogButtonForeground,
            Background = normalBackground,
            BorderBrush = normalBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // Hover and press looks are swapped in by hand: pressing keeps the hover border, and
        // leaving the button restores the normal look even in the middle of a press.
        button.PointerEntered += (_, _) =>
        {
            button.Background = hoverBackground;
            button.BorderBrush = hoverBorder;
        };
        button.PointerExited += (_, _) =>
        {
            button.Background = normalBackground;
            button.BorderBrush = normalBorder;
        };
        button.PointerPressed += (_, _) =>
        {
            button.Background = pressedBackground;
            button.BorderBrush = hoverBorder;
        };
        button.PointerReleased += (_, _) =>
        {
            // On release, the look depends on where the pointer is: over the button it gets the
            // hover look, anywhere else the normal look.
            button.Background = button.IsPointerOver ? hoverBackground : normalBackground;
            button.BorderBrush = button.IsPointerOver ? hoverBorder : normalBorder;
        };

        return button;
    }

    public async ValueTask DisposeAsync()
    {
        // The browser host is released here, so the owner should await this once the dialog has
        // closed.
        await browserHost.DisposeAsync().ConfigureAwait(true);
    }
}
