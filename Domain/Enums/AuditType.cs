/*
 * Change kinds for auditing, with None as the zero default.
 */
namespace Domain.Enums;

public enum AuditType
{
    None,
    Create,
    Update,
    Delete
}
