/*
 * Holds an interval in seconds and a batch size, fixed once initialized.
 */
namespace Infrastructure.OutBox;

public sealed class OutboxOptions
{
    public int IntervalInSeconds { get; init; }

    public int BatchSize { get; init; }
}
