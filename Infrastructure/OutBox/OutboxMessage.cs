/*
 * Holds one outbox entry: the constructor sets its id, UTC occurrence time, type and content,
 * while ProcessedOnUtc and Error start null and are settable only through initializers.
 */
using System;

namespace Infrastructure.OutBox;

public sealed class OutboxMessage
{
    public OutboxMessage(
        Guid id,
        DateTime occurredOnUtc,
        string type,
        string content)
    {
        Id = id;
        OccurredOnUtc = occurredOnUtc;
        Content = content;
        Type = type;
    }

    public Guid Id { get; init; }

    public DateTime OccurredOnUtc { get; init; }

    public string Type { get; init; }

    public string Content { get; init; }

    public DateTime? ProcessedOnUtc { get; init; }

    public string? Error { get; init; }
}
