/*
 * Maps PaymentGatewayFailureLogs to the Gateway.PaymentGatewayFailureLogs table. Each row holds a
 * failure count and a last-updated time for one payment provider, reached through a required
 * foreign key.
 */
using Domain.Entities.PaymentProviderFailureLogs;
using Domain.Entities.PaymentProviderSettings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

public class PaymentGatewayFailureLogsConfiguration : IEntityTypeConfiguration<PaymentGatewayFailureLogs>
{
    public void Configure(EntityTypeBuilder<PaymentGatewayFailureLogs> builder)
    {
        builder.ToTable("PaymentGatewayFailureLogs", "Gateway");

        builder.HasKey(pgfl => pgfl.Id);
        builder.Property(pgfl => pgfl.Id).IsRequired();
        // The typed PaymentGatewayFailureLogId is stored as its Value and rebuilt from the column
        // when read.
        builder.Property(pgfl => pgfl.Id).HasConversion(pgfl => pgfl.Value, value => new PaymentGatewayFailureLogId(value));

        builder.Property(pgfl => pgfl.PaymentProviderId).IsRequired();
        // The provider name is stored on the log row as well as being reachable through the
        // foreign key.
        builder.Property(pgfl => pgfl.PaymentProviderName).HasMaxLength(255).IsRequired();
        builder.Property(pgfl => pgfl.FailureCount).IsRequired();
        builder.Property(pgfl => pgfl.LastUpdatedOn).IsRequired();

        // The provider side declares this relationship too, so both ends must name the same
        // navigations and key.
        builder.HasOne(pgfl => pgfl.PaymentProvider).WithMany(pp => pp.PaymentGatewayFailureLogs).HasForeignKey(pgfl => pgfl.PaymentProviderId).IsRequired();
    }
}
