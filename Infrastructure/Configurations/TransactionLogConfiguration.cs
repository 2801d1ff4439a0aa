/*
 * Maps the transaction log entity to Payments.TransactionLogs. The table is keyed by
 * TransactionReferenceNumber rather than Id, and Id is still a required column stored through a
 * value conversion. Most payer, agency, revenue and location strings get length limits, and the
 * entity has a one-to-many link to payment transaction logs, which reference it by reference
 * number.
 */
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Entities.PaymentTransactionsLog;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

internal sealed class TransactionLogConfiguration : IEntityTypeConfiguration<TransactionLog>
{
    public void Configure(EntityTypeBuilder<TransactionLog> builder)
    {
        builder.ToTable("TransactionLogs", "Payments");
        
        builder.Property(log => log.Id)
            .IsRequired();
        // Stores the wrapper's Value and rebuilds the TransactionLogId when rows are read.
        builder.Property(transactionLog => transactionLog.Id)
            .HasConversion(
                transactionLogId => transactionLogId.Value,
                value => new TransactionLogId(value)
            );
        // Unique index on the reference number, which the following statement also makes the
        // primary key.
        builder.HasIndex(trans => trans.TransactionReferenceNumber)
            .IsUnique();
        
        // The primary key is the reference number string rather than Id, and it is this value that
        // payment transaction logs join on.
        builder.HasKey(log => log.TransactionReferenceNumber);
        builder.Property(log => log.Id)
            .IsRequired();

        builder.Property(log => log.TransactionReferenceNumber)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.PaymentReferenceNumber)
            .HasMaxLength(255);

        builder.Property(log => log.AssessmentNumber)
            .HasMaxLength(255);

        builder.Property(log => log.PayerUtin)
            .HasMaxLength(255);

        builder.Property(log => log.ReceiptNumber)
            .HasMaxLength(255);

        builder.Property(log => log.Surname)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.OtherNames)
            .HasMaxLength(255);

        builder.Property(log => log.Address)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.Email)
            .HasMaxLength(255)
            .IsRequired();

        // Phone numbers are capped at 20 characters, tighter than the 255 used for most text
        // columns.
        builder.Property(log => log.PhoneNumber)
            .HasMaxLength(20)
            .IsRequired();

        builder.Property(log => log.AgencyName)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.AgencyCode)
            .HasMaxLength(50)
            .IsRequired();

        builder.Property(log => log.RevenueName)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.RevenueCode)
            .HasMaxLength(50)
            .IsRequired();

        // With no length or required setting, AssessedAmount and AmountPaid keep EF Core's
        // conventions, so their nullability follows the property types.
        builder.Property(log => log.AssessedAmount)
            ;

        builder.Property(log => log.AmountPaid)
            ;

        builder.Property(log => log.PaymentPeriod)
            .HasMaxLength(100);

        builder.Property(log => log.PaymentGateWay)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.CountryName)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.StateName)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(log => log.City)
            .HasMaxLength(255);

        builder.Property(log => log.Area)
            .HasMaxLength(255);

        builder.Property(log => log.LGA)
            .HasMaxLength(255);

        builder.Property(log => log.AllowPartPayment)
            .IsRequired();

        // Only conventions apply here, so whether the column accepts null follows the CLR type of
        // TransactionSuccessful.
        builder.Property(log => log.TransactionSuccessful)
            ;

        builder.Property(log => log.TransactionStatusMessage)
            .HasMaxLength(255);

        builder.Property(log => log.TransactionStatusCode)
            .HasMaxLength(50);
            
        // A limit of int.MaxValue lets the raw gateway JSON response be stored at any practical
        // size.
        builder.Property(log => log.PaymentGateWayJsonResponse)
            .HasMaxLength(int.MaxValue);

        builder.Property(log => log.DateCreated)
            .IsRequired();

        builder.Property(log => log.ReemsUploadStatus)
            .IsRequired();

        builder.Property(log => log.MerchantCode)
            .HasMaxLength(50);

        builder.Property(log => log.PayerType)
            .HasMaxLength(50);

        // IsMailSent and HasAssessRepoUpdated are both required, so every row must carry a value
        // for each.
        builder.Property(log => log.IsMailSent)
            .IsRequired();

        builder.Property(log => log.HasAssessRepoUpdated)
            .IsRequired();

        builder.Property(log => log.SignaturePath)
            .HasMaxLength(255);

        // - One-to-Many: TransactionLog has many PaymentTransactionLogs
        builder.HasMany(log => log.PaymentTransactionLogs)
            .WithOne(transaction => transaction.TransactionLog)
            .HasForeignKey(transaction => transaction.TransactionReferenceNumber);
    }
}
