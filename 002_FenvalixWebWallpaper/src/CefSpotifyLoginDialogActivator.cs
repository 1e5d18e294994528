/*
 * Shows a login window modally over the owner and returns the string it closes with. The window is
 * disposed afterward, even if the dialog throws.
 */
using Avalonia.Controls;

namespace Fenvalix.WebWallpaper;

public static class CefSpotifyLoginDialogActivator
{
    public static async Task<string> ShowDialogAsync(
        Window owner,
        string title,
        string promptText,
        string confirmText,
        string cancelText)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var dialog = new SpotifyLoginWindow(title, promptText, confirmText, cancelText);
        try
        {
            // Resumes on the calling context, so the disposal that follows runs there too.
            return await dialog.ShowDialog<string>(owner).ConfigureAwait(true);
        }
        finally
        {
            await dialog.DisposeAsync().ConfigureAwait(true);
        }
    }
}
