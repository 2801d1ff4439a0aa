/*
 * Marks entities deleted by flag and optional UTC timestamp instead of removal.
 */
using System;

namespace Domain.Abstractions;

public interface ISoftDeletable
{
    bool IsDeleted { get; set; }
    DateTime? DeletedOnUtc { get; set; }
}
