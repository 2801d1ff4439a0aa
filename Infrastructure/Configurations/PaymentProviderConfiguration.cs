/*
 * Maps PaymentProvider to the Settings.PaymentProvider table and makes it the hub of the payment
 * settings model. Each provider belongs to one required Merchant. Four collections hang off it:
 * failure logs, revenue mappings, transaction logs and merchant links. Each child row carries a
 * required PaymentProviderId, so it cannot exist without its provider. The failure-log,
 * revenue-mapping and merchant-link relationships are also declared in the child configurations,
 * and those declarations must match these.
 */
using Domain.Entities.PaymentProviderSettings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

internal sealed class PaymentProviderConfiguration : IEntityTypeConfiguration<PaymentProvider>
{
    public void Configure(EntityTypeBuilder<PaymentProvider> builder)
    {
        builder.ToTable("PaymentProvider", "Settings");

        builder.HasKey(provider => provider.Id);
        builder.Property(provider => provider.Id).IsRequired();
        // Stores the typed PaymentProviderId as its Value and wraps the column back into the typed
        // id when read.
        builder.Property(provider => provider.Id).HasConversion(paymentProvider => paymentProvider.Value, paymentProviderId => new PaymentProviderId(paymentProviderId));

        builder.Property(provider => provider.Name).HasMaxLength(255).IsRequired();
        builder.Property(provider => provider.BaseAddress).HasMaxLength(255).IsRequired();
        // BaseAddressMethod is capped at 50 characters, while the other text columns allow 255, or
        // 20 for the bank and branch codes.
        builder.Property(provider => provider.BaseAddressMethod).HasMaxLength(50).IsRequired();
        builder.Property(provider => provider.MerchantId).IsRequired();
        builder.Property(provider => provider.BankCode).HasMaxLength(20).IsRequired();
        builder.Property(provider => provider.BankName).HasMaxLength(255).IsRequired();
        builder.Property(provider => provider.BranchCode).HasMaxLength(20).IsRequired();
        builder.Property(provider => provider.BranchName).HasMaxLength(255).IsRequired();
        builder.Property(provider => provider.IsActive).IsRequired();

        // The foreign key is required, so saving a provider needs an existing merchant row.
        builder.HasOne(provider => provider.Merchant).WithMany(merchant => merchant.PaymentProviders).HasForeignKey(provider => provider.MerchantId).IsRequired();
        // Required one-to-many relationships use cascade delete by EF Core convention, so deleting
        // a provider also deletes its dependent rows of this and the following relationships.
        builder.HasMany(provider => provider.PaymentGatewayFailureLogs).WithOne(log => log.PaymentProvider).HasForeignKey(log => log.PaymentProviderId).IsRequired();
        builder.HasMany(provider => provider.PaymentProviderRevenueMappings).WithOne(mapping => mapping.PaymentProvider).HasForeignKey(mapping => mapping.PaymentProviderId).IsRequired();
        builder.HasMany(provider => provider.PaymentTransactionLogs).WithOne(log => log.PaymentProvider).HasForeignKey(log => log.PaymentProviderId).IsRequired();
        // MerchantPaymentProviderConfiguration defines this relationship too; both describe the
        // same foreign key.
        builder.HasMany(provider => provider.MerchantPaymentProviders).WithOne(mapping => mapping.PaymentProvider).HasForeignKey(mapping => mapping.PaymentProviderId).IsRequired();
    }
}
