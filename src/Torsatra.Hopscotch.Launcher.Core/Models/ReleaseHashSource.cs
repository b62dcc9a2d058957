namespace Torsatra.Hopscotch.Launcher.Core.Models;


/// <summary>Where a release asset's expected hash came from.</summary>
public enum ReleaseHashSource { None, AssetDigest, ChecksumsFile, ReleaseBody };
