namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>The result of checking whether the user may play or install a build.</summary>
public enum GateDecision
{
    /// <summary>
    /// Allow is the zero value, so a defaulted GateDecision reads as Allow, not Block.
    /// </summary>
    Allow,
    AllowFromGrace,
    Block,
    RequireKey,
    RequireLauncherUpdate,
}
