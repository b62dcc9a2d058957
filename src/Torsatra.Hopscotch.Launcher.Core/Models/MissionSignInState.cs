namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The state of the Mission sign-in.</summary>
public enum MissionSignInState
{
    /// <summary>
    /// NotSignedIn is the zero value, so a defaulted state means signed out.
    /// </summary>
    NotSignedIn,
    SigningIn,
    SignedIn,
}
