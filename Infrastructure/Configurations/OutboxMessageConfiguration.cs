/*
 * Maps OutboxMessage to the outbox_messages table in the default schema, keyed by Id.
 */
using Infrastructure.OutBox;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Configurations;

internal sealed class OutboxMessageConfiguration : IEntityTypeConfiguration<OutboxMessage>
{
    public void Configure(EntityTypeBuilder<OutboxMessage> builder)
    {
        builder.ToTable("outbox_messages");
        builder.HasKey(outboxMessage => outboxMessage.Id);
        // jsonb is a PostgreSQL column type, so Content is stored as binary JSON rather than plain
        // text.
        builder.Property(outboxMessage => outboxMessage.Content).HasColumnType("jsonb");
    }
}
