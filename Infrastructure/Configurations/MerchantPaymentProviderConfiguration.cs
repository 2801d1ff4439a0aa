/*
 * Maps the MerchantPaymentProvider entity to the Settings.MerchantPaymentProvider table for Entity
 * Framework Core. It links each row to one PaymentProvider through a required foreign key. A
 * global query filter on IsActive hides inactive rows from ordinary queries.
 */
using Domain.Entities.MerchantPaymentProviders;
using Domain.Entities.PaymentProviderSettings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

internal sealed class MerchantPaymentProviderConfiguration : IEntityTypeConfiguration<MerchantPaymentProvider>
{
    public void Configure(EntityTypeBuilder<MerchantPaymentProvider> builder)
    {
        builder.ToTable("MerchantPaymentProvider", "Settings");

        builder.HasKey(provider => provider.Id);
        builder.Property(provider => provider.Id).IsRequired();
        // Converts the strongly typed id to its underlying Value for storage and wraps the column
        // value back into a MerchantPaymentProviderId when it is read.
        builder.Property(provider => provider.Id).HasConversion(provider => provider.Value, value => new MerchantPaymentProviderId(value));

        builder.HasIndex(provider => provider.IsActive);
        // Every LINQ query on this set gets an implicit IsActive condition, so inactive rows are
        // skipped unless the query calls IgnoreQueryFilters; the index above supports that
        // condition.
        builder.HasQueryFilter(provider => provider.IsActive);

        builder.Property(provider => provider.PaymentProviderId).IsRequired();
        builder.Property(provider => provider.AgencyCode).HasMaxLength(255).IsRequired();
        // Without IsRequired, RevenueCode maps as a nullable column if the property type allows
        // null.
        builder.Property(provider => provider.RevenueCode).HasMaxLength(255);
        builder.Property(provider => provider.IncludeAllRevenue).IsRequired();
        builder.Property(provider => provider.IsActive).IsRequired();

        // PaymentProviderConfiguration declares this same relationship from the provider side, so
        // the two declarations must keep the same navigations and key.
        builder.HasOne(mpp => mpp.PaymentProvider).WithMany(pp => pp.MerchantPaymentProviders).HasForeignKey(mpp => mpp.PaymentProviderId).IsRequired();
    }
}
