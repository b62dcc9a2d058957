using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>
/// A small secret on disk: one byte naming the protector's format, then the protected payload. A file
/// written by another protector (another format tag) is not read.
/// </summary>
internal static class ProtectedFile
{
    public static byte[]? Read(string path, ISecretProtector protector, FileLogger logger)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var data = File.ReadAllBytes(path);
            if (data.Length < 1 || data[0] != protector.FormatTag)
            {
                logger.Warn($"Ignoring '{Path.GetFileName(path)}': it was not written in this protector's format.");
                return null;
            }

            return protector.Unprotect(data[1..]);
        }
        catch (Exception ex)
        {
            logger.Error($"Could not read '{Path.GetFileName(path)}'.", ex);
            return null;
        }
    }

    public static void Write(string path, ISecretProtector protector, byte[] plaintext)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var payload = protector.Protect(plaintext);
        var data = new byte[payload.Length + 1];
        data[0] = protector.FormatTag;
        payload.CopyTo(data, 1);
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, data);
        File.Move(tempPath, path, overwrite: true);
    }

    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static string DefaultPath(string fileName) =>
        Path.Combine(LauncherDataRoot.LocalApplicationData, "NorreNor", "HopscotchLauncher", fileName);
}
