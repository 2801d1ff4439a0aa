/*
 * Maps PaymentProviderRevenueMapping to the Gateway.PaymentProviderRevenueMapping table. Each
 * mapping ties a revenue code to one merchant and one payment provider through two required
 * foreign keys. Both relationships are also declared from the Merchant and PaymentProvider sides.
 */
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderSettings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

public class PaymentProviderRevenueMappingConfiguration : IEntityTypeConfiguration<PaymentProviderRevenueMapping>
{
    public void Configure(EntityTypeBuilder<PaymentProviderRevenueMapping> builder)
    {
        builder.ToTable("PaymentProviderRevenueMapping", "Gateway");

        builder.HasKey(mapping => mapping.Id);
        // The conversion is set before IsRequired, but both calls configure the same property, so
        // their order has no effect. The typed id is stored as its Value.
        builder.Property(p => p.Id).HasConversion(p => p.Value, value => new PaymentProviderRevenueMappingId(value));
        builder.Property(mapping => mapping.Id).IsRequired();
        builder.Property(mapping => mapping.MerchantId).IsRequired();
        builder.Property(mapping => mapping.PaymentProviderId).IsRequired();
        // RevenueCode is mandatory here, whereas it is optional on MerchantPaymentProvider.
        builder.Property(mapping => mapping.RevenueCode).HasMaxLength(255).IsRequired();
        builder.Property(mapping => mapping.IsActive).IsRequired();
        builder.Property(mapping => mapping.CreatedOn).IsRequired();

        // The mapping holds its own MerchantId in addition to the provider's merchant, so the two
        // keys are stored independently.
        builder.HasOne(mapping => mapping.Merchant).WithMany(merchant => merchant.PaymentProviderRevenueMappings).HasForeignKey(mapping => mapping.MerchantId).IsRequired();
        // This must match the HasMany declaration for PaymentProviderRevenueMappings in
        // PaymentProviderConfiguration.
        builder.HasOne(mapping => mapping.PaymentProvider).WithMany(provider => provider.PaymentProviderRevenueMappings).HasForeignKey(mapping => mapping.PaymentProviderId).IsRequired();
    }
}
