using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenneVel.GeneralLedger.Ledger;

namespace RenneVel.GeneralLedger.EntityFrameworkCore;

/// <summary>A ledger row keeps its account and journal parts in its own table.</summary>
public class LedgerEntityConfiguration : IEntityTypeConfiguration<LedgerEntity>
{
    public void Configure(EntityTypeBuilder<LedgerEntity> builder)
    {
        builder.OwnsOne(x => x.Account);
        builder.OwnsOne(x => x.Journal);
    }
}
