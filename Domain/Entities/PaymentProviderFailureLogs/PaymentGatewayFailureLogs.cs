/*
 * Stores a failure count for one payment provider, keyed by the provider's id and a copy of its
 * name. The private constructors mean callers build instances through
 * CreatePaymentGatewayFailureLogs, which assigns a new random Guid id and stores the other values
 * as given.
 */
using Domain.Entities.PaymentProviderSettings;
using Domain.Primitives;

namespace Domain.Entities.PaymentProviderFailureLogs;

public record PaymentGatewayFailureLogId(Guid Value)
{
    public static PaymentGatewayFailureLogId New() => new(Guid.NewGuid());
}

public sealed class PaymentGatewayFailureLogs : Entity<PaymentGatewayFailureLogId>
{
    /// <summary>
    /// Set from the local clock, not UTC, when the object is created; the factory leaves it
    /// unchanged.
    /// </summary>
    public DateTime LastUpdatedOn { get; set; } = DateTime.Now;
    
    private PaymentGatewayFailureLogs(
        PaymentGatewayFailureLogId id,
        PaymentProviderId paymentProviderId,
        string paymentProviderName,
        int failureCount)
    :base(id)
    {
        PaymentProviderId = paymentProviderId;
        PaymentProviderName = paymentProviderName;
        // Stored without checks, so zero or negative counts are accepted.
        FailureCount = failureCount;
    }

    private PaymentGatewayFailureLogs()
    {
        
    }
    
    public PaymentProviderId PaymentProviderId { get;private set; }
    
    public string PaymentProviderName { get; private set; }

    public int FailureCount { get; private set; } 
    
    /// <summary>
    /// Neither constructor nor the factory sets this, so it stays null until assigned.
    /// </summary>
    public PaymentProvider PaymentProvider { get; set; }

    public static PaymentGatewayFailureLogs CreatePaymentGatewayFailureLogs(PaymentProviderId paymentProviderId,
        string paymentProviderName, int failureCount) 
    {
        return new(
            PaymentGatewayFailureLogId.New(),
            paymentProviderId,
            paymentProviderName,
          failureCount);
    }
}
