/*
 * Exposes ledger operations for cash and bank accounts under a root account found by the
 * identifier "CashBankAccount": listing, creating, and posting journal entries. Each posting
 * method follows the same order. It first checks the amounts, then resolves the root accounts by
 * identifier, loads the chosen accounts, and confirms through AccountManager.IsUnderAsync that
 * each sits under the expected root. Only then does it build draft double-entry legs that share
 * one UTC timestamp and send them together to JournalAppService.CreateAsync. Failures travel back
 * as FluentResults errors converted with ToResultDto instead of exceptions. Posting errors usually
 * carry a localized message plus the resource key as "code" metadata.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Account;
using RenneVel.GeneralLedger.Currency;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Journal;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Application;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.CashBank
{
    /// <summary>
    /// Each public method has its own ABP permission; the two wallet methods and card settlement
    /// share "GeneralLedger.CashBank.Reconcile", and branch deposit and branch listing share
    /// "GeneralLedger.CashBank.Deposit".
    /// </summary>
    public class CashBankAppService : GeneralLedgerAppService, ICashBankAppService
    {
        /// <summary>
        /// Root lookups, account reads, ancestry checks and filtered queries go through this
        /// manager; account creation and journal posting instead use services resolved lazily per
        /// call.
        /// </summary>
        private readonly AccountManager AccountManager;
        /// <summary>
        /// Turns resource keys into messages; the posting methods also attach the same key as
        /// "code" metadata so callers can match on the key rather than on localized text.
        /// </summary>
        private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

        public CashBankAppService(
            AccountManager accountManager,
            IStringLocalizer<GeneralLedgerResource> localizer)
        {
            AccountManager = accountManager;
            Localizer = localizer;
        }

        /// <summary>
        /// Returns one page of cash accounts under the cash/bank root, with TotalCount covering
        /// every filtered match rather than just the page.
        /// </summary>
        [Authorize("GeneralLedger.CashBank")]
        public async Task<ResultDto<PagedResultDto<CashBankAccountDto>>> GetListAsync(CashBankAccountGetListDto input)
        {
            // If the root is missing, its lookup errors are passed through unchanged rather than
            // replaced with a localized message.
            var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (rootResult.IsFailed)
                return Result
                    .Fail<PagedResultDto<CashBankAccountDto>>(rootResult.Errors)
                    .ToResultDto();

            var rootId = rootResult.Value.Id;

            // Restricts results to asset accounts of default type Cash under the root, narrowed by
            // any code or name filters the caller supplied.
            var query = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs
            {
                ParentId = rootId,
                AccountType = AccountTypeEnum.Asset,
                DefaultType = AccountDefaultTypeEnum.Cash,
                Code = input.Code,
                ArabicName = input.ArabicName,
                EnglishName = input.EnglishName
            })).Value;

            // The count runs before sorting and paging; with 23 matches, SkipCount 20 and
            // MaxResultCount 10, the page holds 3 items and TotalCount is 23.
            var totalCount = await AsyncExecuter.CountAsync(query);

            // Sorting must come before paging so that each page is a slice of one stable ordering.
            query = query.ApplySorting(input.Sorting);
            query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(query);

            var page = new PagedResultDto<CashBankAccountDto>
            {
                Items = entities.Select(x => x.ToCashBankAccountDto()).ToList(),
                TotalCount = totalCount
            };

            return Result.Ok(page).ToResultDto();
        }

        /// <summary>
        /// Creates a cash account under the cash/bank root with a zero opening balance; the input
        /// supplies only the code and names.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Create")]
        public async Task<ResultDto<CashBankAccountDto>> CreateAsync(CreateCashBankAccountDto input)
        {
            // A missing root is reported with the localized "CashBankRootNotFound" message instead
            // of the lookup's own errors.
            var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (rootResult.IsFailed)
                return Result
                    .Fail<CashBankAccountDto>(Localizer["CashBankRootNotFound"])
                    .ToResultDto();

            // Requires at least one currency record to exist; if there is none, the call fails
            // with a plain, unlocalized message before any account is created.
            var currency = await LazyServiceProvider
                .LazyGetRequiredService<IRepository<CurrencyEntity, Guid>>().FirstOrDefaultAsync();
            if (currency == null)
                return Result.Fail<CashBankAccountDto>("Currency not configured").ToResultDto();

            // Parent, account type, default type and balance are fixed here, so a caller cannot
            // place the account elsewhere or seed it with a balance.
            var createAccountDto = new CreateAccountDto
            {
                Code = input.Code,
                ArabicName = input.ArabicName,
                EnglishName = input.EnglishName,
                ParentId = rootResult.Value.Id,
                AccountType = AccountTypeEnum.Asset,
                DefaultType = AccountDefaultTypeEnum.Cash,
                Balance = decimal.Zero
            };

            // Creation goes through AccountAppService, and any errors it returns are forwarded
            // unchanged.
            var createResult = await LazyServiceProvider
                .LazyGetRequiredService<AccountAppService>()
                .CreateAsync(createAccountDto);

            if (createResult.IsFailed)
                return Result.Fail<CashBankAccountDto>(createResult.Errors).ToResultDto();

            var created = createResult.Value;

            // The response is built from the created account's values, not from the input, so it
            // reflects whatever the account service stored.
            var returnedDto = new CashBankAccountDto
            {
                Id = created.Id,
                Code = created.Code,
                ArabicName = created.ArabicName,
                EnglishName = created.EnglishName,
                AccountType = created.AccountType,
                DefaultType = created.DefaultType,
                Balance = created.Balance,
                ParentId = created.ParentId ?? Guid.Empty
            };

            return Result.Ok(returnedDto).ToResultDto();
        }

        /// <summary>
        /// Records owner funding: the cash account is debited and the capital root account itself
        /// is credited with the same amount.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Fund")]
        public async Task<ResultDto> FundAsync(FundCashBankAccountDto input)
        {
            // Zero counts as invalid together with negative values, so only amounts strictly
            // greater than zero go on.
            if (input.Amount <= decimal.Zero)
                return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"].Value)
                    .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

            var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRoot.IsFailed)
                return Result.Fail(new Error(Localizer["CashBankRootNotFound"].Value)
                    .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

            var capitalRoot = await AccountManager.GetParentAccountByIdentifierAsync("CapitalAccount");
            if (capitalRoot.IsFailed)
                return Result.Fail(new Error(Localizer["CapitalAccountRootNotFound"].Value)
                    .WithMetadata("code", "CapitalAccountRootNotFound")).ToResultDto();

            // Rejects the capital root passed in as the cash account before any account is loaded,
            // since both legs would then post to one account.
            if (input.CashBankAccountId == capitalRoot.Value.Id)
                return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"].Value)
                    .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

            // An unknown account id returns the manager's own errors rather than a localized
            // message.
            var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
            if (cashBankAccountResult.IsFailed)
                return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

            // The root id is passed first and the candidate account second; accounts outside the
            // cash/bank root are refused.
            if (!await AccountManager.IsUnderAsync(cashBankRoot.Value.Id, cashBankAccountResult.Value.Id))
                return Result.Fail(new Error("Selected account is not a Cash / Bank child account.")
                    .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

            // One timestamp is taken once and shared by both legs so that they carry the same
            // request date.
            var requestDate = DateTime.UtcNow;

            // With an amount of 500, the legs are: debit the cash account 500 and credit the
            // capital root 500, so debits equal credits.
            var journals = new List<CreateJournalDto>
            {
                new()
                {
                    // Exchange rate zero and null foreign-currency amounts mark these legs as
                    // entries with no foreign-currency side.
                    AccountId = input.CashBankAccountId,
                    RequestDate = requestDate,
                    Debit = input.Amount,
                    Credit = null,
                    ForeignCurrencyDebit = null,
                    ForeignCurrencyCredit = null,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    ExchangeRate = decimal.Zero,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.StandardEntry,
                    Status = JournalStatusEnum.Draft
                },
                new()
                {
                    AccountId = capitalRoot.Value.Id,
                    RequestDate = requestDate,
                    Debit = null,
                    Credit = input.Amount,
                    ForeignCurrencyDebit = null,
                    ForeignCurrencyCredit = null,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    ExchangeRate = decimal.Zero,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.StandardEntry,
                    Status = JournalStatusEnum.Draft
                }
            };

            // Compares the legs as built, repeating the earlier same-account rule against the
            // final account ids.
            if (journals[0].AccountId == journals[1].AccountId)
                return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"].Value)
                    .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

            // Every leg is flagged to use the head-office branch before posting.
            journals.ForEach(x => x.UseHeadOfficeBranch = true);

            // All legs go to the journal service in one call, and its errors are returned
            // unchanged.
            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail(journalResult.Errors).ToResultDto();

            return Result.Ok().ToResultDto();
        }

        /// <summary>
        /// Records cash sent in from a branch: the cash account is debited, the branch account is
        /// credited, and both legs are tagged as BranchFunding.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Deposit")]
        public async Task<ResultDto> DepositFromBranchAsync(DepositFromBranchDto input)
        {
            if (input.Amount <= decimal.Zero)
                return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"].Value)
                    .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

            // Identical account ids are rejected before any lookup, so this check costs no
            // database access.
            if (input.BranchAccountId == input.CashBankAccountId)
                return Result.Fail(new Error(Localizer["CashBankLegsMustDiffer"].Value)
                    .WithMetadata("code", "CashBankLegsMustDiffer")).ToResultDto();

            var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRoot.IsFailed)
                return Result.Fail(new Error(Localizer["CashBankRootNotFound"].Value)
                    .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

            // Both roots must resolve before either chosen account is loaded; a missing root stops
            // the call early.
            var branchRoot = await AccountManager.GetParentAccountByIdentifierAsync("BranchAccount");
            if (branchRoot.IsFailed)
                return Result.Fail(new Error(Localizer["BranchRootNotFound"].Value)
                    .WithMetadata("code", "BranchRootNotFound")).ToResultDto();

            var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
            if (cashBankAccountResult.IsFailed)
                return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

            // The cash account must sit under the cash/bank root.
            if (!await AccountManager.IsUnderAsync(cashBankRoot.Value.Id, cashBankAccountResult.Value.Id))
                return Result.Fail(new Error(Localizer["CashBankAccountNotChild"].Value)
                    .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

            var branchAccountResult = await AccountManager.GetAsync(input.BranchAccountId);
            if (branchAccountResult.IsFailed)
                return Result.Fail(branchAccountResult.Errors).ToResultDto();

            // The branch account must sit under the branch root.
            if (!await AccountManager.IsUnderAsync(branchRoot.Value.Id, branchAccountResult.Value.Id))
                return Result.Fail(new Error(Localizer["BranchAccountNotChild"].Value)
                    .WithMetadata("code", "BranchAccountNotChild")).ToResultDto();

            var requestDate = DateTime.UtcNow;

            // Each leg carries the full amount on opposite sides; for 300, the cash account gets a
            // debit of 300 and the branch account a credit of 300.
            var journals = new List<CreateJournalDto>
            {
                new()
                {
                    AccountId = input.CashBankAccountId,
                    RequestDate = requestDate,
                    Debit = input.Amount,
                    Credit = null,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.BranchFunding,
                    Status = JournalStatusEnum.Draft
                },
                new()
                {
                    AccountId = input.BranchAccountId,
                    RequestDate = requestDate,
                    Debit = null,
                    Credit = input.Amount,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.BranchFunding,
                    Status = JournalStatusEnum.Draft
                }
            };

            // The branch account's Identifier is read as a branch id only when it parses as a
            // Guid; any other value, or null, leaves BranchId null.
            Guid? parsedBranchId = Guid.TryParse(branchAccountResult.Value.Identifier, out var g) ? g : null;
            // Both legs receive the same BranchId and are also flagged to use the head-office
            // branch.
            journals.ForEach(x =>
            {
                x.BranchId = parsedBranchId;
                x.UseHeadOfficeBranch = true;
            });

            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail(journalResult.Errors).ToResultDto();

            return Result.Ok().ToResultDto();
        }

        /// <summary>
        /// Lists the accounts the filtered query returns for the branch root id, with no paging,
        /// sorting, or type filter, and offers them as deposit sources.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Deposit")]
        public async Task<ResultDto<List<CashBankAccountDto>>> GetBranchAccountsAsync()
        {
            // A missing branch root returns the lookup's errors unchanged.
            var rootResult = await AccountManager.GetParentAccountByIdentifierAsync("BranchAccount");
            if (rootResult.IsFailed)
                return Result.Fail<List<CashBankAccountDto>>(rootResult.Errors).ToResultDto();

            var query = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs
            {
                ParentId = rootResult.Value.Id
            })).Value;
            var entities = await AsyncExecuter.ToListAsync(query);
            return Result.Ok(entities.Select(x => x.ToCashBankAccountDto()).ToList()).ToResultDto();
        }

        /// <summary>
        /// Clears a card settlement batch: the net amount goes to the cash account, the gross
        /// amount comes off the acquirer receivable, and any fee is booked as an expense.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Reconcile")]
        public async Task<ResultDto> SettleCardBatchAsync(SettleCardBatchDto input)
        {
            if (input.GrossAmount <= decimal.Zero)
                return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"].Value)
                    .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

            // The fee must satisfy 0 <= fee < gross; a fee equal to the gross is refused because
            // it would leave a zero net debit on the cash account.
            if (input.FeeAmount < decimal.Zero || input.FeeAmount >= input.GrossAmount)
                return Result.Fail(new Error(Localizer["CardSettlementFeeInvalid"].Value)
                    .WithMetadata("code", "CardSettlementFeeInvalid")).ToResultDto();

            var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRoot.IsFailed)
                return Result.Fail(new Error(Localizer["CashBankRootNotFound"].Value)
                    .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

            var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
            if (cashBankAccountResult.IsFailed)
                return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

            if (!await AccountManager.IsUnderAsync(cashBankRoot.Value.Id, cashBankAccountResult.Value.Id))
                return Result.Fail(new Error(Localizer["CashBankAccountNotChild"].Value)
                    .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

            // The receivable root account itself is the credit account; no child account is
            // chosen.
            var acquirerReceivableResult = await AccountManager.GetParentAccountByIdentifierAsync("CardAcquirerReceivable");
            if (acquirerReceivableResult.IsFailed)
                return Result.Fail(new Error(Localizer["CardAcquirerReceivableRootNotFound"].Value)
                    .WithMetadata("code", "CardAcquirerReceivableRootNotFound")).ToResultDto();

            // The fee root is resolved even when the fee is zero, so a missing fee root blocks
            // every settlement.
            var feeExpenseResult = await AccountManager.GetParentAccountByIdentifierAsync("AcquirerFeeExpense");
            if (feeExpenseResult.IsFailed)
                return Result.Fail(new Error(Localizer["AcquirerFeeExpenseRootNotFound"].Value)
                    .WithMetadata("code", "AcquirerFeeExpenseRootNotFound")).ToResultDto();

            var requestDate = DateTime.UtcNow;
            // With a gross of 1000 and a fee of 25, the net is 975.
            var netAmount = input.GrossAmount - input.FeeAmount;

            // For 1000 and 25, the legs are: debit cash 975 and credit receivable 1000; the fee
            // leg below adds a debit of 25, so debits equal credits at 1000.
            var journals = new List<CreateJournalDto>
            {
                new()
                {
                    AccountId = input.CashBankAccountId,
                    RequestDate = requestDate,
                    Debit = netAmount,
                    Credit = null,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                },
                new()
                {
                    AccountId = acquirerReceivableResult.Value.Id,
                    RequestDate = requestDate,
                    Debit = null,
                    Credit = input.GrossAmount,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                }
            };

            // A zero fee adds no leg, which leaves two legs that balance on their own (for
            // example, a debit of 1000 against a credit of 1000).
            if (input.FeeAmount > decimal.Zero)
            {
                journals.Add(new CreateJournalDto
                {
                    AccountId = feeExpenseResult.Value.Id,
                    RequestDate = requestDate,
                    Debit = input.FeeAmount,
                    Credit = null,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                });
            }

            // Every leg, including any fee leg, is flagged to use the head-office branch.
            journals.ForEach(x => x.UseHeadOfficeBranch = true);

            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail(journalResult.Errors).ToResultDto();

            return Result.Ok().ToResultDto();
        }

        /// <summary>
        /// Picks postable asset accounts that have a null Identifier, across the whole chart and
        /// without paging, and returns them as wallet choices.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Reconcile")]
        public async Task<ResultDto<List<CashBankAccountDto>>> GetWalletAccountsAsync()
        {
            // This filter checks Identifier and postability only; it does not check ParentId,
            // which CashOutWalletAsync later requires to be null.
            var query = (await AccountManager.CreateFilteredQuery(new AccountCreateFilteredQueryArgs())).Value
                .Where(x => x.AccountType == AccountTypeEnum.Asset && x.IsPostable && x.Identifier == null);
            var entities = await AsyncExecuter.ToListAsync(query);
            return Result.Ok(entities.Select(x => x.ToCashBankAccountDto()).ToList()).ToResultDto();
        }

        /// <summary>
        /// Moves money out of an e-wallet into a cash account: the net goes to the cash account,
        /// the wallet is credited with the gross, and any fee goes to the cash-out fee root.
        /// </summary>
        [Authorize("GeneralLedger.CashBank.Reconcile")]
        public async Task<ResultDto> CashOutWalletAsync(CashOutWalletDto input)
        {
            if (input.GrossAmount <= decimal.Zero)
                return Result.Fail(new Error(Localizer["CashBankAmountMustBePositive"].Value)
                    .WithMetadata("code", "CashBankAmountMustBePositive")).ToResultDto();

            // Uses the same fee range and error key as card settlement: 0 <= fee < gross.
            if (input.FeeAmount < decimal.Zero || input.FeeAmount >= input.GrossAmount)
                return Result.Fail(new Error(Localizer["CardSettlementFeeInvalid"].Value)
                    .WithMetadata("code", "CardSettlementFeeInvalid")).ToResultDto();

            var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
            if (cashBankRoot.IsFailed)
                return Result.Fail(new Error(Localizer["CashBankRootNotFound"].Value)
                    .WithMetadata("code", "CashBankRootNotFound")).ToResultDto();

            // The cash account is checked against the cash/bank root before the wallet is loaded.
            var cashBankAccountResult = await AccountManager.GetAsync(input.CashBankAccountId);
            if (cashBankAccountResult.IsFailed)
                return Result.Fail(cashBankAccountResult.Errors).ToResultDto();

            if (!await AccountManager.IsUnderAsync(cashBankRoot.Value.Id, cashBankAccountResult.Value.Id))
                return Result.Fail(new Error(Localizer["CashBankAccountNotChild"].Value)
                    .WithMetadata("code", "CashBankAccountNotChild")).ToResultDto();

            // An unknown wallet id returns the manager's own errors.
            var walletAccountResult = await AccountManager.GetAsync(input.WalletAccountId);
            if (walletAccountResult.IsFailed)
                return Result.Fail(walletAccountResult.Errors).ToResultDto();

            // Wallet accounts are root-level asset accounts with no parent and AccountType = Asset
            if (walletAccountResult.Value.ParentId != null || walletAccountResult.Value.AccountType != AccountTypeEnum.Asset)
                return Result.Fail(new Error(Localizer["WalletAccountNotRootAsset"].Value)
                    .WithMetadata("code", "WalletAccountNotRootAsset")).ToResultDto();

            // As with card settlement, this fee root is required even when the fee is zero.
            var feeExpenseResult = await AccountManager.GetParentAccountByIdentifierAsync("WalletCashOutFee");
            if (feeExpenseResult.IsFailed)
                return Result.Fail(new Error(Localizer["WalletCashOutFeeRootNotFound"].Value)
                    .WithMetadata("code", "WalletCashOutFeeRootNotFound")).ToResultDto();

            var requestDate = DateTime.UtcNow;
            // With a gross of 200 and a fee of 5, the net is 195.
            var netAmount = input.GrossAmount - input.FeeAmount;

            // For 200 and 5, the legs are: debit cash 195 and credit the wallet 200; the fee leg
            // adds a debit of 5, so the entry balances at 200.
            var journals = new List<CreateJournalDto>
            {
                new()
                {
                    AccountId = input.CashBankAccountId,
                    RequestDate = requestDate,
                    Debit = netAmount,
                    Credit = null,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                },
                new()
                {
                    AccountId = input.WalletAccountId,
                    RequestDate = requestDate,
                    Debit = null,
                    Credit = input.GrossAmount,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                }
            };

            // The fee leg is added only for a positive fee; with a zero fee, the net equals the
            // gross and the two legs already balance.
            if (input.FeeAmount > decimal.Zero)
            {
                journals.Add(new CreateJournalDto
                {
                    AccountId = feeExpenseResult.Value.Id,
                    RequestDate = requestDate,
                    Debit = input.FeeAmount,
                    Credit = null,
                    ExchangeRate = decimal.Zero,
                    Notes = input.Notes,
                    ReferenceId = input.ReferenceId,
                    TransactionType = TransactionTypeEnum.DoubleEntry,
                    EntryType = EntryTypeEnum.GroupEntry,
                    Status = JournalStatusEnum.Draft
                });
            }

            journals.ForEach(x => x.UseHeadOfficeBranch = true);

            // All legs are posted in one call, and its errors are returned unchanged.
            var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
            var journalResult = await journalAppService.CreateAsync(journals);
            if (journalResult.IsFailed)
                return Result.Fail(journalResult.Errors).ToResultDto();

            return Result.Ok().ToResultDto();
        }
    }
}
