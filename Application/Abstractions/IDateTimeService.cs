/*
 * Abstracts the current UTC time behind an injectable clock.
 */
using System;

namespace Application.Abstractions
{
    public interface IDateTimeService
    {
        DateTime NowUtc { get; }
    }
}
