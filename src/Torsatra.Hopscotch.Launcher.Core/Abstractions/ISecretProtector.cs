namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

/// <summary>
/// Protects small locally-stored secrets (the tester key, the Mission sign-in session).
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] payload);
    /// <summary>
    /// One byte, so at most 256 distinct formats can be told apart.
    /// </summary>
    byte FormatTag { get; }
}
