namespace Torsatra.Hopscotch.Launcher.Core.Models;


/// <summary>The persisted phases, in the exact order they must be executed/observed.</summary>
public enum SwapPhase
{
    /// <summary>
    /// Persisted, so reordering members can misread journals already on disk.
    /// </summary>
    StageReady,
    RetireCurrent,
    PromoteStaging,
    CommitMetadata,
    Cleanup,
}

/// <summary>The individual steps of a swap, in order.</summary>
internal enum SwapStep
{
    /// <summary>
    /// Each journal step comes before its matching move, so a phase is recorded before its disk
    /// change.
    /// </summary>
    BeforeStageReadyJournal,
    AfterStageReadyJournal,
    AfterRetireCurrentJournal,
    AfterRetireCurrentMove,
    AfterPromoteStagingJournal,
    AfterPromoteStagingMove,
    AfterCommitMetadataJournal,
    AfterStateWritten,
    AfterCleanupJournal,
    AfterCleanupCompleted,
}

/// <summary>
/// The persisted record of one swap: which build goes in, where the stage directories are, and the
/// last phase that was started. Written to <c>.hopscotch/swap.journal.json</c> before each phase.
/// </summary>
public sealed class SwapJournal
{
    public Guid SwapId { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public SwapPhase Phase { get; set; }
    public string? InstallRoot { get; set; }
    public string? CurrentPath { get; set; }
    public string? StagingPath { get; set; }
    public string? BackupPath { get; set; }
    public string? ToVersion { get; set; }
    public string? NewGameExeRelativePath { get; set; }
    /// <summary>The downloaded archive the staged build came from; deleted after the swap unless kept.</summary>
    public string? SourceZipPath { get; set; }
}
