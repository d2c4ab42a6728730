/*
 * Reacts to a created journal by marking the journal it reverses as Reversed, when the event is a
 * reversal naming one, and then applying the event's credit and debit to the referenced account's
 * balance. A failed account lookup ends the handler with a localized warning-level error before
 * any balance change. Log scopes add tenant and account identifiers to the base ones.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Localization;
using Melteria;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace RenneVel.GeneralLedger.Journal.EventHandlers;

public class JournalCreatedLocalEventHandler : LocalEventHandlerBase<JournalCreatedLocalEventHandler, JournalCreated>
{
    private readonly AccountManager AccountManager;

    public JournalCreatedLocalEventHandler(AccountManager accountManager)
    {
        AccountManager = accountManager;
    }

    public override async Task ProcessEventAsync(JournalCreated eventData, string? tenantName)
    {
        // The journal manager is resolved on each call through the lazy service provider instead
        // of being taken in the constructor.
        var manager = LazyServiceProvider.LazyGetService<IJournalManager>();

        // Only a reversal that carries the original journal's id changes another journal's status;
        // every other event goes straight to the account lookup.
        if (eventData is not null && eventData.TransactionType == TransactionTypeEnum.Reverse &&
            eventData.OriginalJournalId.HasValue)
        {
            await manager.ChangeStatusAsync(eventData.OriginalJournalId!.Value, JournalStatusEnum.Reversed);
        }

        var account = await AccountManager.GetAsync(eventData.AccountId);

        // If the account lookup failed, the handler stops before any balance change.
        if (account.IsFailed)
            throw new UserFriendlyException(LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<GeneralLedgerResource>>()["JournalAccountNotFound", eventData.AccountId], logLevel: LogLevel.Warning);

        // The credit and debit go in that order.
        await AccountManager.UpdateBalanceAsync(account.Value, eventData.Credit, eventData.Debit);

        Logger.LogDebug("Journal Created Distributed Event Published : {service}, Method : {method}",
                        nameof(JournalCreatedLocalEventHandler), nameof(ProcessEventAsync));
    }

    protected override Dictionary<string, string> GetScopeInformation(JournalCreated eventData)
    {
        var res = base.GetScopeInformation(eventData);
        // Dictionary.Add throws on a duplicate key, so these keys must not clash with any key the
        // base scope already holds.
        res.Add("TenantId", eventData.TenantId.ToString());
        res.Add("AccountId", eventData.AccountId.ToString());
        return res;
    }
}
