/*
 * Keeps one tester key as UTF-8 bytes in a single protected file: Save encrypts and writes it
 * through ProtectedFile, TryLoad reads and decodes it, and Clear deletes the file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Logging;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

/// <summary>Keeps the player's tester key, protected by the platform's <see cref="ISecretProtector"/>.</summary>
public sealed class TesterKeyStore
{
    private readonly FileLogger _logger;
    private readonly ISecretProtector _protector;
    private readonly string _path;

    public TesterKeyStore(FileLogger logger, ISecretProtector protector)
        : this(logger, protector, ProtectedFile.DefaultPath("tester-key.bin"))
    {
    }

    /// <summary>
    /// Takes the file path directly, so a location other than the default tester-key.bin can be
    /// used.
    /// </summary>
    internal TesterKeyStore(FileLogger logger, ISecretProtector protector, string path)
    {
        _logger = logger;
        _protector = protector;
        _path = path;
    }

    /// <summary>False when no key is stored or the stored one can't be read.</summary>
    public bool TryLoad([NotNullWhen(true)] out string? key)
    {
        var plaintext = ProtectedFile.Read(_path, _protector, _logger);
        // A null plaintext from ProtectedFile.Read becomes a null key, and the result follows it.
        key = plaintext is null ? null : Encoding.UTF8.GetString(plaintext);
        return key is not null;
    }

    public void Save(string key)
    {
        // The key is stored as UTF-8 bytes, the same encoding TryLoad decodes with.
        ProtectedFile.Write(_path, _protector, Encoding.UTF8.GetBytes(key));
        _logger.Info("Tester key saved.");
    }

    public void Clear()
    {
        ProtectedFile.Delete(_path);
        _logger.Info("Tester key cleared.");
    }
}
