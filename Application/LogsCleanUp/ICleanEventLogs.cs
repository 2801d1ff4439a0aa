namespace Application.LogsCleanUp
{
    /// <summary>
    /// Clean-up of event logs; nothing calls it yet.
    /// </summary>
    public interface ICleanEventLogs
    {
    }
}
