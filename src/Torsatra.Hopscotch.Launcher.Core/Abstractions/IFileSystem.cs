namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

/// <summary>
/// Small seam over the file system so staging/swap/repair logic can be tested with a fake
/// (the launcher's riskiest operation — replacing an install in place — needs failure-mode tests).
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);
    /// <summary>
    /// Only file moves take an overwrite flag; MoveDirectory has none.
    /// </summary>
    void MoveFile(string sourcePath, string destinationPath, bool overwrite);
    void MoveDirectory(string sourcePath, string destinationPath);
    /// <summary>A single copy of one file.</summary>
    void CopyFile(string sourcePath, string destinationPath, bool overwrite);
    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken);
    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken);
    /// <summary>
    /// Sizes are returned as long, so files over 2 GB fit without overflow.
    /// </summary>
    long GetFileSize(string path);
}
