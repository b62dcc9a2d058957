namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>Outcome of trying to locate the game executable inside the install directory.</summary>
public enum ExeDiscoveryStatus
{
    /// <summary>Exactly one executable found — ready to launch.</summary>
    Found,

    /// <summary>No executables at all — install not complete.</summary>
    NotFound,

    /// <summary>Multiple candidates.</summary>
    Ambiguous,
}
