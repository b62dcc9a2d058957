using Torsatra.Hopscotch.Launcher.Core.Abstractions;
using Torsatra.Hopscotch.Launcher.Core.Models;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

// SKELETON: filled in by the install-pipeline work (issue 3).
public sealed class SafeZipExtractor : IArchiveExtractor
{
    public Task<FileManifest> ExtractAsync(string zipPath, string destinationDirectory, IProgress<ProgressReport> progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
