/*
 * Handles a local JournalCreated event. For a revision that names an original journal, it first
 * marks that original Invalid through IJournalManager (a reversing one marks it Reversed). It then loads the event's account and
 * updates its balance with the event's credit and debit amounts. If the account cannot be loaded,
 * it throws a localized warning-level user-facing exception before any balance change, but any
 * invalidation has already happened by then. Scope information adds the tenant and account ids for
 * logging.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Localization;

using FluentResults;

using Melteria;

using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

using Volo.Abp;

namespace RenneVel.GeneralLedger.Journal.EventHandlers;

public class JournalCreatedLocalEventHandler : LocalEventHandlerBase<JournalCreatedLocalEventHandler, JournalCreated>
{
    private readonly AccountManager AccountManager;

    public JournalCreatedLocalEventHandler(AccountManager accountManager)
    {
        AccountManager = accountManager;
    }

    public override async Task ProcessEventAsync(JournalCreated eventData, string tenantName)
    {
        var manager = LazyServiceProvider.LazyGetService<IJournalManager>();

        //  persiapan jurnal pengurang tidak valid dari jurnal revisi
        if (eventData is not null && eventData.TransactionType == TransactionTypeEnum.Revision && eventData.OriginalJournalId is not null)
        {
            await manager.ChangeStatusAsync(eventData.OriginalJournalId.Value, JournalStatusEnum.Invalid);
        }
        // A reversing journal marks its original Reversed.
        if (eventData is not null && eventData.TransactionType == TransactionTypeEnum.Reverse && eventData.OriginalJournalId.HasValue)
        {
            await manager.ChangeStatusAsync(eventData.OriginalJournalId.Value, JournalStatusEnum.Reversed);
        }

        // A failed Result and a successful one with no value are both treated as not found below.
        Result<AccountEntity> account = await AccountManager.GetAsync(eventData.AccountId);

        if (account.IsFailed || account.ValueOrDefault is null)
        {
            var localizer = LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<GeneralLedgerResource>>();
            throw new UserFriendlyException(localizer["JournalAccountNotFound", eventData.AccountId], logLevel: LogLevel.Warning);
        }       

        await AccountManager.UpdateBalanceAsync(account.ValueOrDefault, eventData.Credit, eventData.Debit);

        Logger.LogDebug("Journal Created Distributed Event Published : {service}, Method : {method}", nameof(JournalCreatedLocalEventHandler), nameof(ProcessEventAsync));
    }

    protected override Dictionary<string, string> GetScopeInformation(JournalCreated eventData)
    {
        var information = base.GetScopeInformation(eventData);
        // Keys are added with Add, so each one must not already be in the base dictionary.
        information.Add("TenantId", eventData.TenantId.ToString());
        information.Add("AccountId", eventData.AccountId.ToString());
        return information;
    }
}
