/*
 * Manages cash/bank ledger accounts and posts journal entries that move money into them. Each
 * operation first locates fixed root accounts through AccountManager by identifier and checks the
 * input and the account's parent. Posting operations build a list of CreateJournalDto legs whose
 * debits equal their credits and submit the whole list in one JournalAppService.CreateAsync call.
 * Every failure returns early as a FluentResults error converted to ResultDto, and most carry a
 * localized message plus "code" metadata. JournalAppService and AccountAppService are resolved
 * lazily only when an operation reaches them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.CashBank;

public class CashBankAppService : GeneralLedgerAppService, ICashBankAppService
{
    /// <summary>
    /// Shared by every method to look up root accounts, load accounts by id and build filtered
    /// account queries.
    /// </summary>
    private readonly AccountManager AccountManager;
    /// <summary>
    /// Supplies the localized messages for the error keys used below.
    /// </summary>
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public CashBankAppService(
        AccountManager accountManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        AccountManager = accountManager;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.CashBank")]
    public async Task<ResultDto<PagedResultDto<CashBankAccountDto>>> GetListAsync(CashBankAccountGetListDto input)
    {
        // When the root is missing, its errors pass through unchanged, while CreateAsync replaces
        // them with a localized message.
        var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (rootResult.IsFailed)
            return Result.Fail<PagedResultDto<CashBankAccountDto>>(rootResult.Errors).ToResultDto();

        var rootId = rootResult.Value.Id;

        // Limits the list to direct children of the cash/bank root that are leaf accounts of the
        // cash-and-equivalents default type, narrowed further by the optional code and name
        // filters from input.
        var query = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs
        {
            ParentId = rootId,
            AccountType = AccountTypeEnum.Account,
            DefaultType = AccountDefaultTypeEnum.CashAndCashEquivalents,
            Code = input.Code,
            ArabicName = input.ArabicName,
            EnglishName = input.EnglishName
        })).Value;

        // Counts before sorting and paging, so TotalCount covers every matching account rather
        // than just the returned page.
        var totalCount = await AsyncExecuter.CountAsync(query);

        query = query.ApplySorting(input.Sorting);
        // Paging comes after sorting, so SkipCount and MaxResultCount select from the ordered
        // sequence.
        query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);

        var dto = new PagedResultDto<CashBankAccountDto>
        {
            Items = entities.Select(x => x.ToCashBankAccountDto()).ToList(),
            TotalCount = totalCount
        };

        return Result.Ok(dto).ToResultDto();
    }

    [Authorize("GeneralLedger.CashBank.Create")]
    public async Task<ResultDto<CashBankAccountDto>> CreateAsync(CreateCashBankAccountDto input)
    {
        // Unlike GetListAsync, a missing root is reported with the localized CashBankRootNotFound
        // message instead of the lookup's own errors.
        var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (rootResult.IsFailed)
            return Result.Fail<CashBankAccountDto>(Localizer["CashBankRootNotFound"]).ToResultDto();

        // Only checks that at least one currency record exists. The entity itself is not used
        // afterwards.
        var currency = await LazyServiceProvider
            .LazyGetRequiredService<IRepository<CurrencyEntity, System.Guid>>()
            .FirstOrDefaultAsync();
        if (currency is null)
            return Result.Fail<CashBankAccountDto>("Currency not configured").ToResultDto();

        // New cash/bank accounts always start as leaf accounts under the cash/bank root with a
        // zero balance. Creation and its error handling are left to AccountAppService.CreateAsync.
        var createAccountDto = new CreateAccountDto
        {
            Code = input.Code,
            ArabicName = input.ArabicName,
            EnglishName = input.EnglishName,
            ParentId = rootResult.Value.Id,
            AccountType = AccountTypeEnum.Account,
            DefaultType = AccountDefaultTypeEnum.CashAndCashEquivalents,
            Balance = 0
        };

        var createResult = await LazyServiceProvider
            .LazyGetRequiredService<AccountAppService>()
            .CreateAsync(createAccountDto);

        if (createResult.IsFailed)
            return Result.Fail<CashBankAccountDto>(createResult.Errors).ToResultDto();

        var created = createResult.Value;

        // A created account without a parent maps to Guid.Empty in the returned DTO.
        var dto = new CashBankAccountDto
        {
            Id = created.Id,
            Code = created.Code,
            ArabicName = created.ArabicName,
            EnglishName = created.EnglishName,
            AccountType = created.AccountType,
            DefaultType = created.DefaultType,
            Balance = created.Balance,
            ParentId = created.ParentId ?? System.Guid.Empty
        };

        return Result.Ok(dto).ToResultDto();
    }

    [Authorize("GeneralLedger.CashBank.Fund")]
    public async Task<ResultDto> FundAsync(FundCashBankAccountDto input)
    {
        // Zero and negative amounts are rejected. For example, Amount 0 fails here before any
        // lookup.
        if (input.Amount <= 0)
            return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"])
                .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

        var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (rootResult.IsFailed)
            return Result.Fail(new Error(Localizer["CashBankRootNotFound"])
                .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

        // The capital root account itself takes the credit leg, not one of its children.
        var capitalRootResult = await AccountManager.GetParentAccountByIdentifierAsync("CapitalAccount");
        if (capitalRootResult.IsFailed)
            return Result.Fail(new Error(Localizer["CapitalAccountRootNotFound"])
                .WithMetadata("code", "CapitalAccountRootNotFound")).ToResultDto();

        // Rejects a request that targets the capital root as the cash/bank account. This is
        // checked before the account is loaded.
        if (input.CashBankAccountId == capitalRootResult.Value.Id)
            return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"])
                .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

        var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
        if (cashBankAccountResult.IsFailed)
            return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

        // Only direct children of the cash/bank root are accepted, so a grandchild or the root
        // itself fails. This message is a literal, but the code metadata matches the localized key
        // used elsewhere.
        if (cashBankAccountResult.Value.ParentId != rootResult.Value.Id)
            return Result.Fail(new Error("Selected account is not a Cash / Bank child account.")
                .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

        // One timestamp is shared by both legs, so the pair carries the same request date.
        var requestDate = System.DateTime.UtcNow;

        var journals = new List<CreateJournalDto>
        {
            new()
            {
                // Debit leg on the chosen cash/bank account. The second leg credits the capital
                // root with the same amount, so a funding of 500 posts a debit of 500 and a credit
                // of 500.
                AccountId = input.CashBankAccountId,
                RequestDate = requestDate,
                Debit = input.Amount,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                ExchangeRate = 0,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = default,
                Status = JournalStatusEnum.SentToApproval
            },
            new()
            {
                AccountId = capitalRootResult.Value.Id,
                RequestDate = requestDate,
                Credit = input.Amount,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                ExchangeRate = 0,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = default,
                Status = JournalStatusEnum.SentToApproval
            }
        };

        // Compares the built legs' account ids once more before anything is posted.
        if (journals[0].AccountId == journals[1].AccountId)
            return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"])
                .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

        // Both legs go to JournalAppService in a single call. Its errors are returned as they are,
        // and nothing is posted by this method otherwise.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);

        if (journalResult.IsFailed)
            return Result.Fail(journalResult.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }

    [Authorize("GeneralLedger.CashBank.Deposit")]
    public async Task<ResultDto> DepositFromBranchAsync(DepositFromBranchDto input)
    {
        // Same positive-amount rule as FundAsync.
        if (input.Amount <= 0)
            return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"])
                .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

        // Identical source and target ids are rejected before any database lookup.
        if (input.BranchAccountId == input.CashBankAccountId)
            return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"])
                .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

        // Both roots must exist, because each side of the deposit is checked against its own root
        // below.
        var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (cashBankRoot.IsFailed)
            return Result.Fail(new Error(Localizer["CashBankRootNotFound"])
                .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

        var branchRoot = await AccountManager.GetParentAccountByIdentifierAsync("BranchAccount");
        if (branchRoot.IsFailed)
            return Result.Fail(new Error(Localizer["BranchRootNotFound"])
                .WithMetadata("code", "BranchRootNotFound")).ToResultDto();

        var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
        if (cashBankAccountResult.IsFailed)
            return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

        // The cash/bank account must be a direct child of the cash/bank root.
        if (cashBankAccountResult.Value.ParentId != cashBankRoot.Value.Id)
            return Result.Fail(new Error(Localizer["CashBankAccountNotChild"])
                .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

        var branchAccountResult = await AccountManager.GetAsync(input.BranchAccountId);
        if (branchAccountResult.IsFailed)
            return Result.Fail(branchAccountResult.Errors).ToResultDto();

        // The branch account must be a direct child of the branch root. Any other account,
        // including the branch root itself, is refused.
        if (branchAccountResult.Value.ParentId != branchRoot.Value.Id)
            return Result.Fail(new Error(Localizer["BranchAccountNotChild"])
                .WithMetadata("code", "BranchAccountNotChild")).ToResultDto();

        // Shared timestamp for both legs, as in FundAsync.
        var requestDate = System.DateTime.UtcNow;
        var journals = new List<CreateJournalDto>
        {
            new()
            {
                // Debits the cash/bank account and credits the branch account by the same amount.
                // Both legs are tagged with the Deposit entry type and submitted for approval.
                AccountId = input.CashBankAccountId,
                RequestDate = requestDate,
                Debit = input.Amount,
                ExchangeRate = 0,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.Deposit,
                Status = JournalStatusEnum.SentToApproval
            },
            new()
            {
                AccountId = input.BranchAccountId,
                RequestDate = requestDate,
                Credit = input.Amount,
                ExchangeRate = 0,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.Deposit,
                Status = JournalStatusEnum.SentToApproval
            }
        };

        // Posts the pair in one call and passes any failure through unchanged.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);

        if (journalResult.IsFailed)
            return Result.Fail(journalResult.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Uses the same permission as DepositFromBranchAsync, so a user allowed to deposit can also
    /// list the branch accounts to choose from.
    /// </summary>
    [Authorize("GeneralLedger.CashBank.Deposit")]
    public async Task<ResultDto<List<CashBankAccountDto>>> GetBranchAccountsAsync()
    {
        // A missing branch root returns the lookup's own errors rather than a localized message.
        var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("BranchAccount");
        if (rootResult.IsFailed)
            return Result.Fail<List<CashBankAccountDto>>(rootResult.Errors).ToResultDto();

        // Only the parent filter is applied here, so every direct child of the branch root is
        // returned, with no type filter, sorting or paging.
        var query = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs
        {
            ParentId = rootResult.Value.Id
        })).Value;

        var entities = await AsyncExecuter.ToListAsync(query);

        return Result.Ok(entities.Select(x => x.ToCashBankAccountDto()).ToList()).ToResultDto();
    }

    [Authorize("GeneralLedger.CashBank.Reconcile")]
    public async Task<ResultDto> SettleCardBatchAsync(SettleCardBatchDto input)
    {
        // The gross batch amount must be positive.
        if (input.GrossAmount <= 0)
            return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"])
                .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

        // The fee must lie in the range from zero up to, but not including, the gross amount. For
        // example, with gross 100, a fee of 100 or of -1 fails, while 2.5 passes.
        if (input.FeeAmount < 0 || input.FeeAmount >= input.GrossAmount)
            return Result.Fail(new Error(Localizer["CardSettlementFeeInvalid"])
                .WithMetadata("code", "CardSettlementFeeInvalid")).ToResultDto();

        var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (cashBankRoot.IsFailed)
            return Result.Fail(new Error(Localizer["CashBankRootNotFound"])
                .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

        // The target account must exist and sit directly under the cash/bank root.
        var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
        if (cashBankAccountResult.IsFailed)
            return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

        if (cashBankAccountResult.Value.ParentId != cashBankRoot.Value.Id)
            return Result.Fail(new Error(Localizer["CashBankAccountNotChild"])
                .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

        // The receivable and fee-expense roots are used directly as journal accounts. Both must
        // exist even when the fee is zero, because they are looked up before the fee is checked.
        var acquirerReceivableResult = await AccountManager.GetParentAccountByIdentifierAsync("CardAcquirerReceivable");
        if (acquirerReceivableResult.IsFailed)
            return Result.Fail(new Error(Localizer["CardAcquirerReceivableRootNotFound"])
                .WithMetadata("code", "CardAcquirerReceivableRootNotFound")).ToResultDto();

        var feeExpenseResult = await AccountManager.GetParentAccountByIdentifierAsync("AcquirerFeeExpense");
        if (feeExpenseResult.IsFailed)
            return Result.Fail(new Error(Localizer["AcquirerFeeExpenseRootNotFound"])
                .WithMetadata("code", "AcquirerFeeExpenseRootNotFound")).ToResultDto();

        var requestDate = System.DateTime.UtcNow;
        // Net is what reaches the bank. For example, gross 100 and fee 2.5 give net 97.5.
        var netAmount = input.GrossAmount - input.FeeAmount;

        var journals = new List<CreateJournalDto>
        {
            new()
            {
                // Debits net to the cash/bank account and credits the full gross to the acquirer
                // receivable. The fee leg added below makes the debits equal the credit.
                AccountId = input.CashBankAccountId,
                RequestDate = requestDate,
                Debit = netAmount,
                ExchangeRate = 0,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.CardSettlement,
                Status = JournalStatusEnum.SentToApproval
            },
            new()
            {
                AccountId = acquirerReceivableResult.Value.Id,
                RequestDate = requestDate,
                Credit = input.GrossAmount,
                ExchangeRate = 0,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.CardSettlement,
                Status = JournalStatusEnum.SentToApproval
            }
        };

        // A fee expense leg is added only for a positive fee. With fee 2.5, the debits 97.5 + 2.5
        // equal the credit of 100. With a zero fee there are two legs and the net equals the
        // gross.
        if (input.FeeAmount > 0)
        {
            journals.Add(new CreateJournalDto
            {
                AccountId = feeExpenseResult.Value.Id,
                RequestDate = requestDate,
                Debit = input.FeeAmount,
                ExchangeRate = 0,
                Notes = input.Notes,
                ReferenceId = input.ReferenceId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.CardSettlement,
                Status = JournalStatusEnum.SentToApproval
            });
        }

        // Every leg of the settlement, two or three, goes to JournalAppService in a single call.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);

        if (journalResult.IsFailed)
            return Result.Fail(journalResult.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }
}
