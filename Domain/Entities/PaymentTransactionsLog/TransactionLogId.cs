/*
 * Wraps a Guid as a record, so identifiers compare by value.
 */
using System;

namespace Domain.Entities.PaymentTransactionsLog
{
    public record TransactionLogId(Guid Value)
    {
        public static TransactionLogId New() => new TransactionLogId(Guid.NewGuid());
    }
}
