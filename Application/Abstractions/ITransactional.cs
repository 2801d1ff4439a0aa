namespace Application.Abstractions;

/// <summary>
/// Marks a request whose staged changes TransactionBehavior saves once its handler is done.
/// </summary>
public interface ITransactional
{
}
