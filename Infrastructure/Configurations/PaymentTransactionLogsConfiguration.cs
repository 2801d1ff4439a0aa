/*
 * Maps the payment transaction log entity to the Gateway.PaymentTransactionLogs table, with a
 * converted strongly typed key, required columns, 255-character limits on the provider name and
 * reference number, and two required foreign keys: one to a payment provider and one to a
 * transaction log.
 */
using Domain.Entities.PaymentProviderTransactionLogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

internal sealed class PaymentTransactionLogsConfiguration : IEntityTypeConfiguration<PaymentTransactionLogs>
{
    public void Configure(EntityTypeBuilder<PaymentTransactionLogs> builder)
    {
        builder.ToTable("PaymentTransactionLogs", "Gateway");

        builder.HasKey(ptl => ptl.Id);
        builder.Property(ptl => ptl.Id)
            .IsRequired();
        // Stores the key as its raw Value and rebuilds the PaymentTransactionLogsId wrapper when
        // rows are read.
        builder.Property(ptl => ptl.Id)
            .HasConversion(
                value => value.Value,
                value => new PaymentTransactionLogsId(value)
            );
        
        builder.Property(ptl => ptl.PaymentProviderIndex)
            .IsRequired();

        builder.Property(ptl => ptl.PaymentProviderId)
            .IsRequired();

        builder.Property(ptl => ptl.PaymentProviderName)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(ptl => ptl.Amount)
            .IsRequired();

        // The reference number doubles as the foreign key to TransactionLog, whose primary key is
        // its own 255-character reference number, so the two columns hold matching values.
        builder.Property(ptl => ptl.TransactionReferenceNumber)
            .HasMaxLength(255)
            .IsRequired();

        builder.Property(ptl => ptl.TransactionStatus)
            .IsRequired();

        builder.Property(ptl => ptl.CreatedOn)
            .IsRequired();
        
        // - One-to-Many: PaymentProvider has many Transactions
        builder.HasOne(ptl => ptl.PaymentProvider)
            .WithMany(pp => pp.PaymentTransactionLogs)
            .HasForeignKey(ptl => ptl.PaymentProviderId)
            .IsRequired();

        // - One-to-Many: TransactionLog has many PaymentTransactionLogs
        builder.HasOne(ptl => ptl.TransactionLog)
            .WithMany(tl => tl.PaymentTransactionLogs)
            .HasForeignKey(ptl => ptl.TransactionReferenceNumber)
            .IsRequired();
    }
}
