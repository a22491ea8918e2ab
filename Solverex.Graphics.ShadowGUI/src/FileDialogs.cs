/*
 * Opens file and folder choosers through the host's native dialogs when the context's host
 * provides them, and otherwise through a FileDialog overlay whose Completion is awaited. The
 * single-result methods turn the overlay's array into its first entry, or null when it is empty.
 * Native requests get a default title from the string table only when the caller set none.
 */
using System.Threading.Tasks;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Shortcuts for the common dialogs, so callers don't reproduce titles and filter text. Each
/// returns null when the user declines; the caller decides what null means (a cancelled open is
/// not an error).
/// </summary>
public static class FileDialogs
{
    public static Task<string[]> OpenFilesAsync(ShadowContext context, FileDialogRequest request = null)
    {
        // A null request becomes a default instance, so the later `with` copies and Title checks
        // always have a request to work on.
        request ??= new();
        var native = context.Host?.NativeDialogs;
        if (native is not null)
        {
            // Only the native path gets a default title; the overlay path receives the request
            // unchanged.
            return native.OpenFilesAsync(Titled(context, request, "shadow.file.openTitle"));
        }

        var dialog = new FileDialog(FileDialogMode.Open, request);
        context.OpenOverlay(dialog);
        return dialog.Completion;
    }

    /// <summary>One file, or null.</summary>
    public static async Task<string> OpenFileAsync(ShadowContext context, FileDialogRequest request = null)
    {
        request ??= new();
        // The `with` expression copies the request with AllowMultiple off, so the caller's request
        // object is left as it was.
        var files = await OpenFilesAsync(context, request with { AllowMultiple = false });
        return files.Length == 0 ? null : files[0];
    }

    public static async Task<string> SaveFileAsync(ShadowContext context, FileDialogRequest request = null)
    {
        request ??= new();
        var native = context.Host?.NativeDialogs;
        if (native is not null)
        {
            return await native.SaveFileAsync(Titled(context, request, "shadow.file.saveTitle"));
        }

        var dialog = new FileDialog(FileDialogMode.Save, request);
        context.OpenOverlay(dialog);
        var chosen = await dialog.Completion;
        // An empty selection from the overlay becomes null; otherwise only the first path is
        // returned.
        return chosen.Length == 0 ? null : chosen[0];
    }

    public static async Task<string> PickFolderAsync(ShadowContext context, FileDialogRequest request = null)
    {
        request ??= new();
        var native = context.Host?.NativeDialogs;
        if (native is not null)
        {
            return await native.PickFolderAsync(Titled(context, request, "shadow.file.chooseFolderTitle"));
        }

        var dialog = new FileDialog(FileDialogMode.PickFolder, request);
        context.OpenOverlay(dialog);
        var chosen = await dialog.Completion;
        return chosen.Length == 0 ? null : chosen[0];
    }

    /// <summary>
    /// A title set by the caller is kept. Otherwise the request is copied with the string stored
    /// under the key, for example "shadow.file.saveTitle" when saving.
    /// </summary>
    private static FileDialogRequest Titled(ShadowContext context, FileDialogRequest request, string key) =>
        request.Title is not null ? request : request with { Title = context.Strings[key] };
}
