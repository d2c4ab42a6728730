/*
 * Collects each ledger account that some financial configuration still points at and pairs it with
 * localized reason text. GetReferencedAccountsAsync reads whole tables of revenue maps, payment
 * instruments, receipt accounts, expenses, expense categories, fixed-asset categories and chart
 * groups. It passes each account id through a local helper that adds an entry only when an id is
 * present. Last, it reads a lab revenue code setting and adds every account whose Code equals it,
 * flagged ByCode. The list is not deduplicated, and its order follows these sources.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.ChartOfAccount;
using RenneVel.GeneralLedger.Expense;
using RenneVel.GeneralLedger.FixedAssets;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.PaymentInstrument;
using RenneVel.GeneralLedger.ReceiptAccount;
using RenneVel.GeneralLedger.RevenueMapping;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>
/// Reports the accounts the configured financial mapping still references, each with a
/// localized reason. References hold an account Id; unset references are skipped.
/// </summary>
public class CoaReferencedAccountsContributor : ICoaReferencedAccountsContributor, ITransientDependency
{
    /// <summary>
    /// Each repository is only read, once per call, with GetListAsync; nothing here writes to them.
    /// </summary>
    private readonly IRepository<RevenueAccountMapEntity, Guid> RevenueMaps;
    private readonly IRepository<PaymentInstrumentEntity, Guid> PaymentInstruments;
    private readonly IRepository<ReceiptAccountEntity, Guid> ReceiptAccounts;
    private readonly IRepository<ExpenseEntity, Guid> Expenses;
    private readonly IRepository<ExpenseCategoryEntity, Guid> ExpenseCategories;
    private readonly IRepository<FixedAssetCategoryEntity, Guid> FixedAssetCategories;
    private readonly IRepository<ChartOfAccountEntity, Guid> ChartGroups;
    private readonly IRepository<AccountEntity, Guid> Accounts;
    /// <summary>
    /// Supplies the lab revenue account code, which is compared against Accounts by exact Code.
    /// </summary>
    private readonly ISettingProvider SettingProvider;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public CoaReferencedAccountsContributor(
        IRepository<RevenueAccountMapEntity, Guid> revenueMaps,
        IRepository<PaymentInstrumentEntity, Guid> paymentInstruments,
        IRepository<ReceiptAccountEntity, Guid> receiptAccounts,
        IRepository<ExpenseEntity, Guid> expenses,
        IRepository<ExpenseCategoryEntity, Guid> expenseCategories,
        IRepository<FixedAssetCategoryEntity, Guid> fixedAssetCategories,
        IRepository<ChartOfAccountEntity, Guid> chartGroups,
        IRepository<AccountEntity, Guid> accounts,
        ISettingProvider settingProvider,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RevenueMaps = revenueMaps;
        PaymentInstruments = paymentInstruments;
        ReceiptAccounts = receiptAccounts;
        Expenses = expenses;
        ExpenseCategories = expenseCategories;
        FixedAssetCategories = fixedAssetCategories;
        ChartGroups = chartGroups;
        Accounts = accounts;
        SettingProvider = settingProvider;
        Localizer = localizer;
    }

    /// <summary>
    /// Entries are never merged: an account named by two settings, or by two rows of one table,
    /// appears once per reference, each with its own reason. Revenue-map entries come first and
    /// lab-revenue matches come last. When nothing is configured, the result is an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CoaReferencedAccount>> GetReferencedAccountsAsync()
    {
        var result = new List<CoaReferencedAccount>();

        // Closes over result and skips null ids, so an unset optional link adds nothing. The
        // reason text is resolved for every entry; a key missing from the resource yields the key
        // name itself, as IStringLocalizer does.
        void Add(Guid? accountId, string key)
        {
            if (accountId.HasValue)
            {
                result.Add(new CoaReferencedAccount { AccountId = accountId.Value, Reason = Localizer[key].Value });
            }
        }

        foreach (var map in await RevenueMaps.GetListAsync())
        {
            // One revenue map can add up to two entries, one for each revenue account that is set.
            Add(map.PatientRevenueAccountId, "CoaReference:PatientRevenue");
            Add(map.InsurerRevenueAccountId, "CoaReference:InsurerRevenue");
        }

        foreach (var instrument in await PaymentInstruments.GetListAsync())
        {
            Add(instrument.SettlementAccountId, "CoaReference:PaymentSettlement");
        }

        foreach (var receipt in await ReceiptAccounts.GetListAsync())
        {
            Add(receipt.AccountId, "CoaReference:ReceiptAccount");
        }

        foreach (var expense in await Expenses.GetListAsync())
        {
            Add(expense.CashBankAccountId, "CoaReference:ExpenseCashBank");
        }

        foreach (var category in await ExpenseCategories.GetListAsync())
        {
            Add(category.ExpenseSubAccountId, "CoaReference:ExpenseCategory");
        }

        foreach (var fixedAsset in await FixedAssetCategories.GetListAsync())
        {
            // One fixed-asset category can yield up to three entries, one for each of its account
            // roles.
            Add(fixedAsset.AssetAccountId, "CoaReference:FixedAsset");
            Add(fixedAsset.AccumulatedDepreciationAccountId, "CoaReference:FixedAssetDepreciation");
            Add(fixedAsset.DepreciationExpenseAccountId, "CoaReference:FixedAssetExpense");
        }

        foreach (var group in await ChartGroups.GetListAsync())
        {
            // Every id in the group's AccountIds goes through Add, so each group member counts as
            // its own reference.
            foreach (var accountId in group.AccountIds)
            {
                Add(accountId, "CoaReference:ChartGroup");
            }
        }

        // Accounts matched by the lab revenue code setting are referenced by code.
        var labRevenueCode = await SettingProvider.GetOrNullAsync("GeneralLedger.LabRevenueAccountCode");
        // A null, empty or whitespace-only setting skips the account query entirely, so no account
        // is matched by code.
        if (!string.IsNullOrWhiteSpace(labRevenueCode))
        {
            // Trimming lets a stored value like " 41102 " still match code "41102"; inner
            // characters are compared exactly as stored.
            var code = labRevenueCode.Trim();
            // The Code filter runs in the repository query. Several accounts sharing the code each
            // get an entry, and no match adds nothing.
            foreach (var labRevenue in await Accounts.GetListAsync(a => a.Code == code))
            {
                // This entry is built directly rather than through Add, because Id is never null
                // here and ByCode must be true to mark the reference as code-based.
                result.Add(new CoaReferencedAccount
                {
                    AccountId = labRevenue.Id,
                    Reason = Localizer["CoaReference:LabRevenue"].Value,
                    ByCode = true,
                });
            }
        }

        return result;
    }
}
