namespace Torsatra.Hopscotch.Launcher.Core.Abstractions;

using Models;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Applies a candidate build ("staging") in place of the current install ("stable") using an
/// ordered, recoverable state machine, so an interrupted update can never be left half-applied.
/// </summary>
public interface IInstallSwapper
{
    /// <param name="journal">The target/staging release identity.</param>
    Task<SwapOutcome> SwapAsync(SwapJournal journal, IProgress<ProgressReport> progress, CancellationToken cancellationToken);
    /// <summary>
    /// Recovery receives the same journal type as SwapAsync; NothingToRecover covers a journal that
    /// needs no work.
    /// </summary>
    Task<SwapOutcome> RecoverAsync(SwapJournal journal, IProgress<ProgressReport> progress, CancellationToken cancellationToken);
}
