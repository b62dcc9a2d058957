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
