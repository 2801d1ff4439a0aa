/*
 * Records one transaction sent to a payment provider, with its reference number, amount, provider
 * name and provider index. Callers create new entries only through
 * CreateProviderPaymentTransactionLogs, which assigns a fresh Guid-based id. Navigation properties
 * link each entry to its PaymentProvider and a TransactionLog.
 */
using System;

using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;

namespace Domain.Entities.PaymentProviderTransactionLogs;
public sealed class PaymentTransactionLogs : Entity<PaymentTransactionLogsId>
{
    /// <summary>
    /// The clock is read when the object is built, in local time rather than UTC; for loaded rows
    /// the stored value then replaces it.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.Now;
    private PaymentTransactionLogs(PaymentTransactionLogsId id,
         string transRefNumber,
         PaymentProviderId paymentProviderId,
         string paymentProviderName,
         decimal amount,
         int paymentProviderIndex) : base(id)
    {
        TransactionReferenceNumber = transRefNumber;
        PaymentProviderId = paymentProviderId;
        PaymentProviderName = paymentProviderName;
        Amount = amount;
        PaymentProviderIndex = paymentProviderIndex;
    }
    /// <summary>
    /// The parameterless constructor lets Entity Framework Core build instances when it loads rows.
    /// </summary>
    private PaymentTransactionLogs()
    { }

    public PaymentProviderId PaymentProviderId { get; private set; }
    public string TransactionReferenceNumber { get; private set; }
    /// <summary>
    /// Nothing in this class assigns TransactionStatus, so new entries keep the bool default of
    /// false.
    /// </summary>
    public bool TransactionStatus { get; private set; }
    public decimal Amount { get; private set; }
    public string PaymentProviderName { get; private set; }
    public int PaymentProviderIndex { get; private set; }

    //navigate properties
    public PaymentProvider PaymentProvider { get; set; }
    public TransactionLog TransactionLog { get; set; }

    /// <summary>
    /// Every call produces a new id, so two calls with the same reference number still make two
    /// distinct log entries.
    /// </summary>
    public static PaymentTransactionLogs CreateProviderPaymentTransactionLogs(string transRefNumber,
         PaymentProviderId paymentProviderId,
         string paymentProviderName,
         decimal amount, int paymentProviderIndex
         )
    {
        return new(PaymentTransactionLogsId.New(),
            transRefNumber,
            paymentProviderId,
            paymentProviderName,
            amount,
            paymentProviderIndex);
    }
}

/// <summary>
/// As a record, two ids with the same Guid compare equal.
/// </summary>
public record PaymentTransactionLogsId(Guid Value)
{
    public static PaymentTransactionLogsId New()
    {
        return new(Guid.NewGuid());
    }
}
