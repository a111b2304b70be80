// Stand-in for Microsoft.Maui.Storage.FilePicker: a browser tab on this machine has no native
// picker, so the pick returns the file the setting names (MauiProgram sets it from "PickFile"),
// or nothing, as a cancelled pick does, when it is unset.
namespace Microsoft.Maui.Storage;

public sealed class FileResult(string fullPath)
{
    public string FullPath { get; } = fullPath;
    public string FileName => Path.GetFileName(FullPath);
}

public sealed class FilePicker
{
    public static FilePicker Default { get; } = new();

    /// <summary>The file every pick returns; null or empty cancels.</summary>
    public string? PickedPath { get; set; }

    public Task<FileResult?> PickAsync() =>
        Task.FromResult(string.IsNullOrEmpty(PickedPath) ? null : new FileResult(PickedPath));
}
