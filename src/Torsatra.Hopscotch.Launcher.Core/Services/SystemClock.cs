/*
 * Supplies the machine's current UTC time wherever an IClock is needed.
 */
using Torsatra.Hopscotch.Launcher.Core.Abstractions;

namespace Torsatra.Hopscotch.Launcher.Core.Services;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
