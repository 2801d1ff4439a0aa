using Application.LogsCleanUp;

namespace Infrastructure.LogsCleanUp;

/// <summary>
/// Clean-up of event logs; nothing calls it yet.
/// </summary>
public sealed class CleanEventLogs : ICleanEventLogs
{
}
