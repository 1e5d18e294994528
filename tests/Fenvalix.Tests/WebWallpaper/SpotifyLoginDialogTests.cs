/*
 * Headless Avalonia test of the login dialog's result contract: Cancel yields null, and Confirm
 * with no captured cookie yields an empty string. Both dialogs close afterwards. The helper finds
 * the dialog among the owner's owned windows and raises a click on the button whose content
 * matches.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Fenvalix.WebWallpaper;

namespace Fenvalix.Tests.WebWallpaper;

public sealed class SpotifyLoginDialogTests
{
    [AvaloniaFact]
    public async Task Dialog_CancelGivesNull_ConfirmWithoutCookieGivesEmpty()
    {
        var owner = new Window();
        owner.Show();

        // The task is deliberately not awaited yet: it stays pending until a button in the dialog
        // is clicked.
        var cancelled = CefSpotifyLoginDialogActivator.ShowDialogAsync(owner, "Spotify", "Sign in.", "Confirm", "Cancel");
        Click(owner, "Cancel");
        Assert.Null(await cancelled);

        var confirmed = CefSpotifyLoginDialogActivator.ShowDialogAsync(owner, "Spotify", "Sign in.", "Confirm", "Cancel");
        Click(owner, "Confirm");
        Assert.Equal(string.Empty, await confirmed);
        Assert.Empty(owner.OwnedWindows);
    }

    private static void Click(Window owner, string buttonText)
    {
        // This also fails if an earlier dialog were still open, so each click proves the previous
        // dialog closed.
        var dialog = Assert.Single(owner.OwnedWindows);
        var button = dialog.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, buttonText));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
