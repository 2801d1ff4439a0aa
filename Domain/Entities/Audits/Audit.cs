/*
 * Immutable audit record of one change to a table row: who made it, the change type, table, time,
 * before and after values, affected columns and the row's key. CreateAudit is the only public way
 * to build one; it assigns a fresh GUID id and goes through the private constructor's null checks.
 */
using System;
using Domain.Enums;
using Domain.Primitives;

namespace Domain.Entities.Audits;

public sealed class Audit : Entity<AuditId>
{
    #region fields

    // EF Core constructor
    private Audit(AuditId id, string userId, string type, string tableName, DateTime dateTime, string? oldValues, string? newValues, string? affectedColumns, string primaryKey) : base(id)
    {
        // Null checks cover user id, type, table name, new values and primary key, throwing
        // ArgumentNullException, while old values and affected columns may be null.
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        Type = type ?? throw new ArgumentNullException(nameof(type));
        TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
        DateTime = dateTime;
        OldValues = oldValues;
        NewValues = newValues ?? throw new ArgumentNullException(nameof(newValues));
        AffectedColumns = affectedColumns;
        PrimaryKey = primaryKey ?? throw new ArgumentNullException(nameof(primaryKey));
    }
    private Audit()
    {
    }

    #endregion

    #region properties
    public string UserId { get; private set; }
    public string Type { get; private set; }
    public string TableName { get; private set; }
    public DateTime DateTime { get; private set; }
    public string? OldValues { get; private set; }
    public string? NewValues { get; private set; }
    public string? AffectedColumns { get; private set; }
    public string PrimaryKey { get; private set; }

    #endregion

    #region methods
    public static Audit CreateAudit(string userId,string type, string tableName,DateTime dateTime, string oldValues,string newValues, string affectedColumns, string primaryKey)
    {
        return new Audit(AuditId.New(), userId, type, tableName, dateTime, oldValues, newValues,affectedColumns, primaryKey);
    }
    #endregion

}

#region Strongly Typed Id

/// <summary>
/// Strongly typed key wrapping a Guid; record equality compares Value, so two AuditIds holding the
/// same Guid are equal.
/// </summary>
public record AuditId(Guid Value)
{
    public static AuditId New()
    {
        return new AuditId(Guid.NewGuid());
    }
}

#endregion
