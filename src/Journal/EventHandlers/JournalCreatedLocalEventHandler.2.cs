using System.Collections.Generic;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using Melteria;
using Microsoft.Extensions.Logging;

namespace RenneVel.GeneralLedger.Journal.EventHandlers;

public class JournalCreatedLocalEventHandler : LocalEventHandlerBase<JournalCreatedLocalEventHandler, JournalCreated>
{
    private readonly AccountManager AccountManager;

    public JournalCreatedLocalEventHandler(AccountManager accountManaget)
    {
        AccountManager = accountManaget;
    }

    public override async Task ProcessEventAsync(JournalCreated eventData, string? tenantName)
    {
        var manager = LazyServiceProvider.LazyGetService<IJournalManager>();

        // Only a reversing entry that names its original marks that original as reversed, and this
        // happens before the balance update.
        if (eventData is not null && eventData.TransactionType == TransactionTypeEnum.Reverse &&
            eventData.OriginalJournalId.HasValue)
        {
            await manager.ChangeStatusAsync(eventData.OriginalJournalId!.Value, JournalStatusEnum.Reversed);
        }

        // This runs for every event, reversing or not, so each created journal line moves one
        // account balance.
        var account = await AccountManager.GetAsync(eventData.AccountId);

        // The credit and debit go in that order. If the account lookup failed, ValueOrDefault
        // passes the default account rather than stopping the handler.
        await AccountManager.UpdateBalanceAsync(account.ValueOrDefault, eventData.Credit, eventData.Debit);

        Logger.LogDebug("Journal Created Distributed Event Published : {service}, Method : {method}",
                        nameof(JournalCreatedLocalEventHandler), nameof(ProcessEventAsync));
    }

    protected override Dictionary<string, string> GetScopeInformation(JournalCreated eventData)
    {
        var res = base.GetScopeInformation(eventData);
        // The tenant and account ids are added to the log scope so entries from this handler can
        // be traced to that account.
        res.Add("TenantId", eventData.TenantId.ToString());
        res.Add("AccountId", eventData.AccountId.ToString());
        return res;
    }
}
