/*
 * Implements the clock interface by returning the system's current UTC time.
 */
using System;

namespace Application.Abstractions
{
    public class DateTimeService : IDateTimeService
    {
        public DateTime NowUtc => DateTime.UtcNow;
    }
}
