/*
 * Flattens a TransactionLog entity into a read model for the transaction query handlers.
 * FromEntity copies most fields one to one and builds a single payer name from the surname and
 * other names. TransactionStatus is computed on each read from TransactionSuccessful, so it is
 * never stored or set. All properties are init-only, so a DTO stays fixed once FromEntity has
 * built it.
 */
using Domain.Entities.PaymentTransactionsLog;

namespace Application.UseCases.Payments.GetTransaction
{
    /// <summary>
    /// Lightweight read model returned by the transaction log query handlers.
    /// </summary>
    public sealed class TransactionLogDto
    {
        /// <summary>
        /// This is the only string property with a default, so a DTO built outside FromEntity still
        /// has a non-null reference.
        /// </summary>
        public string TransactionReferenceNumber { get; init; } = string.Empty;
        public string? PaymentReferenceNumber { get; init; }
        public string? ReceiptNumber { get; init; }
        public string? AssessmentNumber { get; init; }
        public string? PayerUtin { get; init; }
        public string? PayerName { get; init; }
        public string? Email { get; init; }
        public string? PhoneNumber { get; init; }
        public string? AgencyName { get; init; }
        public string? AgencyCode { get; init; }
        public string? RevenueName { get; init; }
        public string? RevenueCode { get; init; }
        /// <summary>
        /// Both amounts stay nullable, so a missing value in the entity is not turned into zero.
        /// </summary>
        public decimal? AssessedAmount { get; init; }
        public decimal? AmountPaid { get; init; }
        public string? PaymentPeriod { get; init; }
        public string? PaymentGateWay { get; init; }
        public string? CountryName { get; init; }
        public string? StateName { get; init; }
        public string? City { get; init; }
        public string? Area { get; init; }
        public string? LGA { get; init; }
        public string? PayerType { get; init; }
        /// <summary>
        /// Null here reads as "Pending" in TransactionStatus, true as "Successful" and false as
        /// "Failed".
        /// </summary>
        public bool? TransactionSuccessful { get; init; }
        public string? TransactionStatusCode { get; init; }
        public string? TransactionStatusMessage { get; init; }
        /// <summary>
        /// Unlike most properties this is not nullable, so it holds DateTime's default value when
        /// never set.
        /// </summary>
        public DateTime DateCreated { get; init; }

        /// <summary>
        /// Human-readable transaction status derived from <see cref="TransactionSuccessful"/>.
        /// </summary>
        public string TransactionStatus => TransactionSuccessful switch
        {
            true => "Successful",
            false => "Failed",
            null => "Pending"
        };

        /// <summary>
        /// PayerName joins surname and other names with a space when other names have text; for
        /// example, "Ade" and "Bola" give "Ade Bola", while "Ade" with blank other names gives
        /// "Ade", and a null surname then gives null.
        /// </summary>
        public static TransactionLogDto FromEntity(TransactionLog t) => new()
        {
            TransactionReferenceNumber = t.TransactionReferenceNumber,
            PaymentReferenceNumber = t.PaymentReferenceNumber,
            ReceiptNumber = t.ReceiptNumber,
            AssessmentNumber = t.AssessmentNumber,
            PayerUtin = t.PayerUtin,
            PayerName = string.IsNullOrWhiteSpace(t.OtherNames)
                ? t.Surname
                : $"{t.Surname} {t.OtherNames}",
            Email = t.Email,
            PhoneNumber = t.PhoneNumber,
            AgencyName = t.AgencyName,
            AgencyCode = t.AgencyCode,
            RevenueName = t.RevenueName,
            RevenueCode = t.RevenueCode,
            AssessedAmount = t.AssessedAmount,
            AmountPaid = t.AmountPaid,
            PaymentPeriod = t.PaymentPeriod,
            PaymentGateWay = t.PaymentGateWay,
            CountryName = t.CountryName,
            StateName = t.StateName,
            City = t.City,
            Area = t.Area,
            LGA = t.LGA,
            PayerType = t.PayerType,
            TransactionSuccessful = t.TransactionSuccessful,
            TransactionStatusCode = t.TransactionStatusCode,
            TransactionStatusMessage = t.TransactionStatusMessage,
            DateCreated = t.DateCreated
        };
    }
}
