/*
 * Declares asynchronous file dialogs, each taking a FileDialogRequest. Opening yields an array of
 * paths; saving and folder picking yield one path each.
 */
using System.Threading.Tasks;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// Host-specific async file dialogs.
    /// </summary>
    public interface INativeDialogs
    {
        Task<string[]> OpenFilesAsync(FileDialogRequest request);
        Task<string> SaveFileAsync(FileDialogRequest request);
        Task<string> PickFolderAsync(FileDialogRequest request);
    }
}
