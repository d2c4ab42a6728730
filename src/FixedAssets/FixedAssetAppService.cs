/*
 * Records fixed asset acquisitions and disposals as balanced journal postings, and lists, fetches
 * and edits the stored asset rows. Creating an asset validates the input, resolves the asset
 * account and the funding account, and posts a debit and a matching credit through
 * JournalAppService. Only then does it insert the asset row, linked to the journal leg that debits
 * the asset account. Disposal posts the reversal of cost and accumulated depreciation, the sale
 * proceeds and a gain or loss plug that keeps the entry balanced, then marks the asset disposed.
 * Every read or write path maps entities to DTOs through EnrichAsync, which adds each asset's
 * category name.
 */
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// Account lookups go through AccountManager by root identifier, so the chart of accounts must
/// contain the FixedAssets, AccumulatedDepreciation, AssetDisposalGainLoss, TradePayables and
/// CashBankAccount roots that the postings need.
/// </summary>
public class FixedAssetAppService : GeneralLedgerAppService, IFixedAssetAppService
{
    private readonly IRepository<FixedAssetEntity, Guid> FixedAssetRepository;
    private readonly IRepository<FixedAssetCategoryEntity, Guid> CategoryRepository;
    private readonly AccountManager AccountManager;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public FixedAssetAppService(
        IRepository<FixedAssetEntity, Guid> fixedAssetRepository,
        IRepository<FixedAssetCategoryEntity, Guid> categoryRepository,
        AccountManager accountManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        FixedAssetRepository = fixedAssetRepository;
        CategoryRepository = categoryRepository;
        AccountManager = accountManager;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.FixedAssets.Create")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<FixedAssetDto>> CreateAsync(CreateFixedAssetDto input)
    {
        // The attribute turns off the automatic unit of work so this method owns the transaction.
        // Failures come back as results, not exceptions, so the method has to decide to roll back
        // itself, discarding work done in this unit before the failing step, such as journal legs
        // already posted.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var result = await CreateInternalAsync(input);
        if (result.IsFailed)
        {
            await uow.RollbackAsync();
            return result;
        }

        await uow.CompleteAsync();
        return result;
    }

    /// <summary>
    /// Opens no transaction of its own, so a caller must supply the surrounding unit of work.
    /// CreateAsync does this.
    /// </summary>
    internal async Task<ResultDto<FixedAssetDto>> CreateInternalAsync(CreateFixedAssetDto input)
    {
        if (input.Cost <= 0)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetCostMustBePositive"]).ToResultDto();
        // Salvage must lie in [0, Cost). With Cost 1000, a salvage of 1000 or -1 is rejected and
        // 999 passes.
        if (input.SalvageValue < 0 || input.SalvageValue >= input.Cost)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetSalvageMustBeLessThanCost"]).ToResultDto();
        // Anything not strictly above zero is rejected, including zero.
        if (input.UsefulLifeMonths <= 0)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetUsefulLifeMustBePositive"]).ToResultDto();
        // The accepted range is (0, 100]: 0 and 100.5 fail, 100 passes.
        if (input.AnnualRatePercent is <= 0 or > 100)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetAnnualRatePercentOutOfRange"]).ToResultDto();

        var category = await CategoryRepository.FindAsync(x => x.Id == input.CategoryId);
        if (category == null)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetCategoryNotFound"]).ToResultDto();

        // 1. Resolve the fixed assets root (used when the category has no asset account).
        var fixedAssetsRoot = await AccountManager.GetParentAccountByIdentifierAsync("FixedAssets");
        if (fixedAssetsRoot.IsFailed || fixedAssetsRoot.Value == null)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetsRootNotFound"]).ToResultDto();

        // A category without its own asset account posts against the FixedAssets root instead.
        var assetAccountId = category.AssetAccountId ?? fixedAssetsRoot.Value.Id;

        // 2. Resolve funding leg (cash/bank child or Trade Payables).
        var fundingResult = await ResolveFundingAccountAsync(input.FundingSource, input.CashBankAccountId);
        if (fundingResult.IsFailed)
            return Result.Fail<FixedAssetDto>(fundingResult.Errors).ToResultDto();
        var fundingAccountId = fundingResult.Value;

        // 3. Generate the asset id upfront so the journal pair can reference it.
        var assetId = GuidGenerator.Create();
        // SpecifyKind only relabels the kind and does not shift the clock value, so a local 10:00
        // is stored as 10:00 UTC.
        var acquisitionDate = DateTime.SpecifyKind(input.AcquisitionDate, DateTimeKind.Utc);
        // Both legs carry the same reference, built from the pre-generated asset id in "N" format
        // (32 hex digits, no hyphens), which ties the pair to the asset before its row exists.
        var referenceId = $"FA-ACQ-{assetId:N}";
        var notes = Localizer["FixedAssetAcquisitionNotes", input.Code].Value;

        // 4. Build the two balanced legs:
        //      Asset account   — Debit  Cost
        //      Funding account — Credit Cost
        var journals = new List<CreateJournalDto>
        {
            NewLeg(assetAccountId,  debit: input.Cost,             credit: null,           requestDate: acquisitionDate, referenceId: referenceId, notes: notes, entryType: EntryTypeEnum.FixedAssetAcquisition),
            NewLeg(fundingAccountId, debit: null,                   credit: input.Cost,      requestDate: acquisitionDate, referenceId: referenceId, notes: notes, entryType: EntryTypeEnum.FixedAssetAcquisition),
        };
        // NewLeg takes no branch, so the branch is stamped onto every leg after the list is built.
        journals.ForEach(x => x.BranchId = input.BranchId);

        // 5. Persist via JournalAppService.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        // Both legs go to JournalAppService in one call, and the returned list has one JournalDto
        // per posted leg.
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail<FixedAssetDto>(journalResult.Errors).ToResultDto();

        // 6. Pick the asset-leg journal id (debit leg) for the acquisition trace.
        var acquisitionJournalId = PickDebitJournalId(journalResult.Value!, assetAccountId);
        // Guid.Empty means no posted leg had a positive debit, so there is nothing to link the
        // asset to and creation fails before the row is inserted.
        if (acquisitionJournalId == Guid.Empty)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetJournalLinkFailed"]).ToResultDto();

        // 7. Persist the FA row.
        var entity = FixedAssetEntity.Create(new CreateFixedAssetArgs
        {
            Id = assetId,
            Code = input.Code,
            Name = input.Name,
            Description = input.Description,
            CategoryId = input.CategoryId,
            Cost = input.Cost,
            SalvageValue = input.SalvageValue,
            AcquisitionDate = acquisitionDate,
            UsefulLifeMonths = input.UsefulLifeMonths,
            DepreciationMethod = input.DepreciationMethod ?? DepreciationMethodEnum.StraightLine,
            AcquisitionJournalId = acquisitionJournalId,
            AnnualRatePercent = input.AnnualRatePercent,
            DepreciationStartDate = input.DepreciationStartDate,
            BranchId = input.BranchId,
        });

        // autoSave flushes the insert immediately, so a database error surfaces here while the
        // transaction can still be rolled back.
        await FixedAssetRepository.InsertAsync(entity, autoSave: true);

        return Result.Ok(
            (await EnrichAsync(new List<FixedAssetEntity> { entity })).First()).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets.Dispose")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<FixedAssetDto>> DisposeAsync(Guid id, DisposeFixedAssetDto input)
    {
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var result = await DisposeInternalAsync(id, input);
        if (result.IsFailed)
        {
            await uow.RollbackAsync();
            return result;
        }

        await uow.CompleteAsync();
        return result;
    }

    private async Task<ResultDto<FixedAssetDto>> DisposeInternalAsync(Guid id, DisposeFixedAssetDto input)
    {
        // The ABP repository GetAsync throws for an unknown id rather than returning a failed
        // result. The exception leaves DisposeAsync without reaching CompleteAsync.
        var asset = await FixedAssetRepository.GetAsync(id);

        // Blocks a second disposal, which would otherwise post the reversal legs again.
        if (asset.Status == FixedAssetStatusEnum.Disposed)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetAlreadyDisposed"]).ToResultDto();

        var fixedAssetsRoot = await AccountManager.GetParentAccountByIdentifierAsync("FixedAssets");
        if (fixedAssetsRoot.IsFailed || fixedAssetsRoot.Value == null)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetsRootNotFound"]).ToResultDto();

        var accumDepRoot = await AccountManager.GetParentAccountByIdentifierAsync("AccumulatedDepreciation");
        if (accumDepRoot.IsFailed || accumDepRoot.Value == null)
            return Result.Fail<FixedAssetDto>(Localizer["AccumulatedDepreciationRootNotFound"]).ToResultDto();

        var gainLossRoot = await AccountManager.GetParentAccountByIdentifierAsync("AssetDisposalGainLoss");
        if (gainLossRoot.IsFailed || gainLossRoot.Value == null)
            return Result.Fail<FixedAssetDto>(Localizer["AssetDisposalGainLossRootNotFound"]).ToResultDto();

        // The accounts come from the asset's current category, which UpdateAsync can change after
        // acquisition. If the category no longer exists, both accounts fall back to their roots.
        var disposalCategory = await CategoryRepository.FindAsync(x => x.Id == asset.CategoryId);
        var assetAccountId = disposalCategory?.AssetAccountId ?? fixedAssetsRoot.Value.Id;
        var accumDepAccountId = disposalCategory?.AccumulatedDepreciationAccountId ?? accumDepRoot.Value.Id;

        // Proceeds are rounded to 5 decimals, the same precision as the gain or loss plug, so the
        // legs balance exactly.
        var proceeds = Math.Round(input.ProceedsAmount, 5);
        Guid? proceedsAccountId = null;
        // With zero proceeds no cash account is needed, and ProceedsCashBankAccountId is neither
        // checked nor used.
        if (proceeds > 0)
        {
            var proceedsResult = await ResolveCashBankChildAsync(input.ProceedsCashBankAccountId);
            if (proceedsResult.IsFailed)
                return Result.Fail<FixedAssetDto>(proceedsResult.Errors).ToResultDto();
            proceedsAccountId = proceedsResult.Value;
        }

        var disposalDate = DateTime.SpecifyKind(input.DisposalDate, DateTimeKind.Utc);
        var referenceId = $"FA-DISP-{id:N}";
        // Notes supplied by the caller replace the localized default. Blank or whitespace-only
        // notes count as absent.
        var notes = string.IsNullOrWhiteSpace(input.Notes)
            ? Localizer["FixedAssetDisposalNotes", asset.Code].Value
            : input.Notes;

        // Build disposal legs: reverse acquisition + reverse accumulated depreciation + proceeds + gain/loss plug.
        var journals = new List<CreateJournalDto>();

        // A leg is added only when there is depreciation to reverse, so a fully undepreciated
        // asset posts no zero-amount leg.
        if (asset.AccumulatedDepreciation > 0)
        {
            journals.Add(NewLeg(accumDepAccountId, debit: asset.AccumulatedDepreciation, credit: null,
                requestDate: disposalDate, referenceId: referenceId, notes: notes,
                entryType: EntryTypeEnum.FixedAssetDisposal));
        }

        // proceedsAccountId always has a value once proceeds are positive, because a failed lookup
        // returned earlier.
        if (proceeds > 0 && proceedsAccountId.HasValue)
        {
            journals.Add(NewLeg(proceedsAccountId.Value, debit: proceeds, credit: null,
                requestDate: disposalDate, referenceId: referenceId, notes: notes,
                entryType: EntryTypeEnum.FixedAssetDisposal));
        }

        // Credit asset for full cost.
        journals.Add(NewLeg(assetAccountId, debit: null, credit: asset.Cost,
            requestDate: disposalDate, referenceId: referenceId, notes: notes,
            entryType: EntryTypeEnum.FixedAssetDisposal));

        // Gain/loss plug: difference = cost - accumulatedDep - proceeds. Positive difference = loss (debit), negative = gain (credit).
        var diff = Math.Round(asset.Cost - (asset.AccumulatedDepreciation + proceeds), 5);
        // Worked example: Cost 1000, accumulated depreciation 600, proceeds 300 gives a diff of
        // 100, a loss debited. Debits are 600 + 300 + 100 = 1000, matching the 1000 credit. With
        // proceeds of 500 the diff is -100, posted as a 100 credit.
        if (diff > 0)
        {
            journals.Add(NewLeg(gainLossRoot.Value.Id, debit: diff, credit: null,
                requestDate: disposalDate, referenceId: referenceId, notes: notes,
                entryType: EntryTypeEnum.FixedAssetDisposal));
        }
        else if (diff < 0)
        {
            // The diff is negated so the credit amount is positive. A diff of exactly zero adds no
            // leg.
            journals.Add(NewLeg(gainLossRoot.Value.Id, debit: null, credit: -diff,
                requestDate: disposalDate, referenceId: referenceId, notes: notes,
                entryType: EntryTypeEnum.FixedAssetDisposal));
        }

        // The branch comes from the stored asset, not from the disposal input.
        journals.ForEach(x => x.BranchId = asset.BranchId);

        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);
        if (journalResult.IsFailed)
            return Result.Fail<FixedAssetDto>(journalResult.Errors).ToResultDto();

        // The link prefers the leg crediting the asset account. If account matching finds no such
        // leg, it falls back to the first posted leg.
        var disposalJournalId = journalResult.Value!
            .FirstOrDefault(j => j.AccountId == assetAccountId && j.Credit > 0)?.Id
            ?? journalResult.Value!.First().Id;

        // Records the disposal date and the linked journal on the entity before it is saved.
        asset.MarkDisposed(disposalDate, disposalJournalId);
        await FixedAssetRepository.UpdateAsync(asset, autoSave: true);

        return Result.Ok(
            (await EnrichAsync(new List<FixedAssetEntity> { asset })).First()).ToResultDto();
    }

    /// <summary>
    /// Resolve a funding account for an acquisition journal:
    /// - CashBank →  cashBankAccountId must point to a child of the "CashBankAccount" root.
    /// - TradePayables → resolves the "TradePayables" root account directly.
    /// </summary>
    private async Task<Result<Guid>> ResolveFundingAccountAsync(
        FixedAssetFundingSourceEnum fundingSource,
        Guid? cashBankAccountId)
    {
        // Payables funding posts straight to the TradePayables root and ignores cashBankAccountId.
        if (fundingSource == FixedAssetFundingSourceEnum.TradePayables)
        {
            var root = await AccountManager.GetParentAccountByIdentifierAsync("TradePayables");
            if (root.IsFailed || root.Value == null)
                return Result.Fail<Guid>(Localizer["TradePayablesRootNotFound"]);
            return Result.Ok(root.Value.Id);
        }

        // Any funding source other than TradePayables takes the cash-bank path and needs a valid
        // account id.
        return await ResolveCashBankChildAsync(cashBankAccountId);
    }

    /// <summary>
    /// Validate the cash-bank account id refers to a child of the CashBankAccount root;
    /// returns the id on success, or fails with an inspectable error.
    /// </summary>
    private async Task<Result<Guid>> ResolveCashBankChildAsync(Guid? cashBankAccountId)
    {
        // A null or empty id fails before any account lookup.
        if (cashBankAccountId == null || cashBankAccountId == Guid.Empty)
            return Result.Fail<Guid>(Localizer["FixedAssetCashBankAccountRequired"]);

        var cashBankRoot = await AccountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (cashBankRoot.IsFailed || cashBankRoot.Value == null)
            return Result.Fail<Guid>(Localizer["CashBankRootNotFound"]);

        var accountResult = await AccountManager.GetAsync(cashBankAccountId.Value);
        if (accountResult.IsFailed || accountResult.Value == null)
            return Result.Fail<Guid>(Localizer["CashBankAccountNotFound"]);

        // Only direct children of the CashBankAccount root pass. A grandchild has a different
        // ParentId and is rejected.
        if (accountResult.Value.ParentId != cashBankRoot.Value.Id)
            return Result.Fail<Guid>(Localizer["CashBankAccountNotChild"]);

        return Result.Ok(accountResult.Value.Id);
    }

    /// <summary>
    /// Map FA rows to DTOs with their category's <c>Name</c>, loading the categories in a single query.
    /// Guards against orphans (FK should guarantee existence, but defend anyway).
    /// </summary>
    private async Task<List<FixedAssetDto>> EnrichAsync(List<FixedAssetEntity> entities)
    {
        // Returning early skips the category query when there is nothing to map.
        if (entities.Count == 0) return new List<FixedAssetDto>();

        // Distinct ids let one query load every needed category, however many assets share them.
        var categoryIds = entities.Select(x => x.CategoryId).Distinct().ToList();
        var categories = await CategoryRepository.GetListAsync(x => categoryIds.Contains(x.Id));
        var nameById = categories.ToDictionary(x => x.Id, x => x.Name);

        // An asset whose category is missing gets a null category name instead of an error.
        return entities.Select(x =>
            x.ToFixedAssetDto(nameById.TryGetValue(x.CategoryId, out var n) ? n : null))
            .ToList();
    }

    /// <summary>
    /// Every leg is an open company-type entry with ExchangeRate 0 and UseHeadOfficeBranch set.
    /// Callers set BranchId afterwards.
    /// </summary>
    private static CreateJournalDto NewLeg(
        Guid accountId,
        decimal? debit,
        decimal? credit,
        DateTime requestDate,
        string? referenceId,
        string? notes,
        EntryTypeEnum entryType) => new()
    {
        AccountId = accountId,
        RequestDate = requestDate,
        Debit = debit,
        Credit = credit,
        Notes = notes,
        ReferenceId = referenceId,
        ExchangeRate = 0,
        TransactionType = TransactionTypeEnum.Company,
        EntryType = entryType,
        Status = JournalStatusEnum.Open,
        UseHeadOfficeBranch = true,
    };

    /// <summary>
    /// From the per-leg journal results, pick the id of the leg that hits the asset
    /// account (debit on the asset side). Falls back to any debit leg.
    /// </summary>
    private static Guid PickDebitJournalId(List<JournalDto> created, Guid debitAccountId)
    {
        // The order is: a debit on the given account, then any debit leg, then Guid.Empty. With
        // legs (asset, debit 1000) and (funding, credit 1000), the asset leg's id is returned.
        return created.FirstOrDefault(j => j.AccountId == debitAccountId && j.Debit > 0)?.Id
            ?? created.FirstOrDefault(j => j.Debit > 0)?.Id
            ?? Guid.Empty;
    }

    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<PagedResultDto<FixedAssetDto>>> GetListAsync(FixedAssetGetListDto input)
    {
        // Each filter applies only when its input is set. The search term matches a substring of
        // either Code or Name.
        var query = (await FixedAssetRepository.GetQueryableAsync())
            .WhereIf(input.CategoryId.HasValue, x => x.CategoryId == input.CategoryId!.Value)
            .WhereIf(input.Status.HasValue, x => x.Status == input.Status!.Value)
            .WhereIf(input.BranchId.HasValue, x => x.BranchId == input.BranchId!.Value)
            .WhereIf(input.SearchTerm.IsNotNullOrWhiteSpace(),
                x => x.Code.Contains(input.SearchTerm!) || x.Name.Contains(input.SearchTerm!));

        // The total is counted before paging, so it reflects all matching assets, not just the
        // current page.
        var totalCount = await AsyncExecuter.CountAsync(query);

        // Newest acquisitions come first, and Code breaks ties so pages stay stable between
        // requests.
        query = query
            .OrderByDescending(x => x.AcquisitionDate)
            .ThenBy(x => x.Code)
            .PageBy(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(query);

        return Result.Ok(new PagedResultDto<FixedAssetDto>(
            totalCount,
            await EnrichAsync(entities))).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<FixedAssetDto>> GetAsync(Guid id)
    {
        // Unlike disposal, a missing id gives a failed result rather than an exception.
        var entity = await FixedAssetRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetNotFound"]).ToResultDto();

        return Result.Ok(
            (await EnrichAsync(new List<FixedAssetEntity> { entity })).First()).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets.Edit")]
    public async Task<ResultDto<FixedAssetDto>> UpdateAsync(Guid id, UpdateFixedAssetDto input)
    {
        var entity = await FixedAssetRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetNotFound"]).ToResultDto();

        // Disposed assets are frozen, and both descriptive and depreciation edits are refused.
        if (entity.Status == FixedAssetStatusEnum.Disposed)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetDisposedNotEditable"]).ToResultDto();

        // Only existence is checked. The category's accounts matter later, at disposal.
        var categoryExists = await CategoryRepository.AnyAsync(x => x.Id == input.CategoryId);
        if (!categoryExists)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetCategoryNotFound"]).ToResultDto();

        // Uses the same (0, 100] range as creation. Cost, salvage and useful life cannot be
        // changed here, so they are not revalidated.
        if (input.AnnualRatePercent is <= 0 or > 100)
            return Result.Fail<FixedAssetDto>(Localizer["FixedAssetAnnualRatePercentOutOfRange"]).ToResultDto();

        // Editing posts no journal entries. The stored cost and acquisition link stay untouched.
        entity.UpdateDescriptive(new UpdateFixedAssetDescriptiveArgs
        {
            Name = input.Name,
            Description = input.Description,
            CategoryId = input.CategoryId,
        });

        entity.UpdateDepreciationSettings(new UpdateFixedAssetDepreciationSettingsArgs
        {
            DepreciationMethod = input.DepreciationMethod,
            AnnualRatePercent = input.AnnualRatePercent,
            DepreciationStartDate = input.DepreciationStartDate,
            BranchId = input.BranchId,
        });

        // autoSave writes the change immediately, since this method relies on the default unit of
        // work rather than opening its own.
        await FixedAssetRepository.UpdateAsync(entity, autoSave: true);

        return Result.Ok(
            (await EnrichAsync(new List<FixedAssetEntity> { entity })).First()).ToResultDto();
    }
}
