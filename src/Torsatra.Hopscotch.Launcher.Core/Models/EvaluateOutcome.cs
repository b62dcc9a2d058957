/*
 * Carries one evaluation's chosen launcher action, with flags for offline state, installation,
 * tester key and launcher-update needs.
 */
namespace Torsatra.Hopscotch.Launcher.Core.Models;

public sealed record EvaluateOutcome(
    LauncherAction Action,
    bool IsOffline = false,
    string? Message = null,
    bool IsInstalled = false,
    bool RequiresTesterKey = false,
    bool RequiresLauncherUpdate = false);
