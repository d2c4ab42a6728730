/*
 * Keeps a register of fixed assets. It lists and reads them with their category names attached and
 * edits their descriptive fields. It also creates and disposes assets by posting balanced journal
 * legs, then stores the resulting journal id on the asset row. Create and dispose each open their
 * own transactional unit of work and complete it only when the inner method succeeds, so journals
 * and the asset row commit together or not at all. The inner methods resolve ledger root accounts
 * by identifier through AccountManager and build legs with NewLeg that share one ReferenceId and
 * date. They pass the legs to JournalAppService.CreateAsync and pick one created leg as the link
 * stored on the asset. Every successful path ends in EnrichAsync, which maps entities to DTOs with
 * one category lookup per batch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Args.FixedAssets;
using RenneVel.GeneralLedger.Localization;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System.Linq;
using FluentResults;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.FixedAssets;

/// <summary>
/// Fixed-asset register and operational entry points. Acquisition and disposal
/// post their journals through <see cref="JournalAppService"/>.
///
/// Sign convention: typed Debit / Credit positive halves, and the legs of one
/// operation share a ReferenceId.
/// </summary>
public class FixedAssetAppService(
    IRepository<FixedAssetEntity, Guid> fixedAssetRepository,
    IRepository<FixedAssetCategoryEntity, Guid> categoryRepository,
    AccountManager accountManager,
    IStringLocalizer<GeneralLedgerResource> localizer) : GeneralLedgerAppService, IFixedAssetAppService
{
    /// <summary>
    /// The filters combine with AND, and the text filter matches a substring of either Code or
    /// Name; a blank or whitespace-only filter is ignored.
    /// </summary>
    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<PagedResultDto<FixedAssetDto>>> GetListAsync(FixedAssetGetListDto input)
    {
        var queryable = await fixedAssetRepository.GetQueryableAsync();

        if (input.Status.HasValue)
        {
            queryable = queryable.Where(x => x.Status == input.Status.Value);
        }
        if (input.CategoryId.HasValue)
        {
            queryable = queryable.Where(x => x.CategoryId == input.CategoryId.Value);
        }
        if (!string.IsNullOrWhiteSpace(input.Filter))
        {
            queryable = queryable.Where(x => x.Code.Contains(input.Filter) || x.Name.Contains(input.Filter));
        }

        // The count runs on the filtered query before paging, so the total covers every matching
        // row and not just the page. For example, with SkipCount 20 and MaxResultCount 10 the page
        // holds matches 21 to 30 while the total may be far larger.
        var total = await AsyncExecuter.CountAsync(queryable);
        // Id breaks ties between assets with the same acquisition date, which keeps the order
        // stable from one page to the next.
        var page = await AsyncExecuter.ToListAsync(queryable
            .OrderByDescending(x => x.AcquisitionDate)
            .ThenByDescending(x => x.Id)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount));

        var dtos = await EnrichAsync(page);
        return Result.Ok(new PagedResultDto<FixedAssetDto>(total, dtos)).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets")]
    public async Task<ResultDto<FixedAssetDto>> GetAsync(Guid id)
    {
        // A missing asset is reported as a failed result with a localized message rather than as
        // an exception.
        var entity = await fixedAssetRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetNotFound"]).ToResultDto();
        }

        var enriched = await EnrichAsync(new List<FixedAssetEntity> { entity });
        return Result.Ok(enriched.First()).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets.Create")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<FixedAssetDto>> CreateAsync(CreateFixedAssetDto input)
    {
        // The method's attribute disables the ambient unit of work, so this explicit transaction
        // is the only one. Disposing it without CompleteAsync rolls back any journals already
        // posted by CreateInternalAsync.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var result = await CreateInternalAsync(input);
        if (!result.IsFailed)
        {
            await uow.CompleteAsync();
        }
        return result;
    }

    [Authorize("GeneralLedger.FixedAssets.Edit")]
    public async Task<ResultDto<FixedAssetDto>> UpdateAsync(Guid id, UpdateFixedAssetDto input)
    {
        // Only the name, description and category change here. Cost, salvage value, useful life
        // and the linked journals are left untouched, so no ledger posting is needed.
        var entity = await fixedAssetRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetNotFound"]).ToResultDto();
        }

        // Disposed assets are frozen for edits.
        if (entity.Status == FixedAssetStatusEnum.Disposed)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetDisposedNotEditable"]).ToResultDto();
        }

        // The variable holds only whether the category exists, not the category itself.
        var category = await categoryRepository.AnyAsync(x => x.Id == input.CategoryId);
        if (!category)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetCategoryNotFound"]).ToResultDto();
        }

        entity.UpdateDescriptive(new UpdateFixedAssetDescriptiveArgs
        {
            Name = input.Name,
            Description = input.Description,
            CategoryId = input.CategoryId
        });

        await fixedAssetRepository.UpdateAsync(entity, autoSave: true);
        var enriched = await EnrichAsync(new List<FixedAssetEntity> { entity });
        return Result.Ok(enriched.First()).ToResultDto();
    }

    /// <summary>
    /// Body of <see cref="CreateAsync"/>. Owns fixed-asset-specific business rules,
    /// posts the 2-leg capitalisation journal via <see cref="JournalAppService"/>,
    /// and links the acquisition journal id back to the row.
    /// </summary>
    private async Task<ResultDto<FixedAssetDto>> CreateInternalAsync(CreateFixedAssetDto input)
    {
        // Cost must be above zero and salvage value must lie in the range zero up to, but not
        // including, cost. For example, cost 1000 with salvage 1000 fails, while salvage 999.99
        // passes.
        if (input.Cost <= decimal.Zero)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetCostMustBePositive"]).ToResultDto();
        }
        if (input.SalvageValue < decimal.Zero || input.SalvageValue >= input.Cost)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetSalvageMustBeLessThanCost"]).ToResultDto();
        }
        if (input.UsefulLifeMonths <= 0)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetUsefulLifeMustBePositive"]).ToResultDto();
        }

        var category = await categoryRepository.AnyAsync(x => x.Id == input.CategoryId);
        if (!category)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetCategoryNotFound"]).ToResultDto();
        }

        // The capitalisation debit goes to the FixedAssets root account itself rather than to a
        // child account.
        var fixedAssetsRoot = await accountManager.GetParentAccountByIdentifierAsync("FixedAssets");
        if (fixedAssetsRoot.IsFailed || fixedAssetsRoot.Value == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetsRootNotFound"]).ToResultDto();
        }

        // The funding source decides which account receives the credit leg: the TradePayables
        // root, or a validated child of the cash/bank root.
        var fundingResult = await ResolveFundingAccountAsync(input.FundingSource, input.CashBankAccountId);
        if (fundingResult.IsFailed)
        {
            return Result.Fail<FixedAssetDto>(fundingResult.Errors).ToResultDto();
        }
        var fundingAccountId = fundingResult.Value;

        // The id is generated before the row exists so the reference can embed it. The N format
        // writes the GUID as 32 hex digits without hyphens.
        var assetId = GuidGenerator.Create();
        // SpecifyKind only relabels the value as UTC and does not shift the clock time.
        var acquisitionDate = DateTime.SpecifyKind(input.AcquisitionDate, DateTimeKind.Utc);
        var referenceId = $"FA-ACQ-{assetId:N}";
        var notes = localizer["FixedAssetAcquisitionNotes", input.Code].Value;

        // The two legs balance. For a cost of 5000 this posts DR 5000 to the FixedAssets root and
        // CR 5000 to the funding account, both under the same reference.
        var journals = new List<CreateJournalDto>
        {
            NewLeg(
                fixedAssetsRoot.Value.Id,
                debit: input.Cost,
                credit: null,
                acquisitionDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAsset),
            NewLeg(
                fundingAccountId,
                debit: null,
                credit: input.Cost,
                acquisitionDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAsset)
        };

        // The journal service is resolved from the lazy provider at call time rather than injected
        // through the constructor.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);

        if (journalResult.IsFailed)
        {
            return Result.Fail<FixedAssetDto>(journalResult.Errors).ToResultDto();
        }

        // An empty id means no positive debit leg came back. The method then returns a failure, so
        // CreateAsync never completes the unit of work and the posted journals are discarded with
        // it.
        var acquisitionJournalId = PickDebitJournalId(journalResult.Value, debitAccountId: fixedAssetsRoot.Value.Id);
        if (acquisitionJournalId == Guid.Empty)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetJournalLinkFailed"]).ToResultDto();
        }

        // The depreciation method is always set to straight line; the input does not choose it.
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
            DepreciationMethod = DepreciationMethodEnum.StraightLine,
            AcquisitionJournalId = acquisitionJournalId
        });

        // autoSave flushes the insert inside the open transaction, but it only becomes permanent
        // when CreateAsync calls CompleteAsync.
        await fixedAssetRepository.InsertAsync(entity, autoSave: true);

        var enriched = await EnrichAsync(new List<FixedAssetEntity> { entity });
        return Result.Ok(enriched.First()).ToResultDto();
    }

    [Authorize("GeneralLedger.FixedAssets.Dispose")]
    [UnitOfWork(IsDisabled = true)]
    public async Task<ResultDto<FixedAssetDto>> DisposeAsync(Guid id, DisposeFixedAssetDto input)
    {
        // The existence check runs before the depreciation service is called, so an unknown id
        // fails early with the localized not-found message.
        var existing = await fixedAssetRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (existing == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetNotFound"]).ToResultDto();
        }

        var depreciationAppService = LazyServiceProvider.LazyGetRequiredService<FixedAssetDepreciationAppService>();
        // This call runs before the new unit of work below is opened and outside it, and a failure
        // here stops the disposal before any disposal journal is built.
        var result = await depreciationAppService.PostDisposalWithLockAsync(id, input);

        if (result.IsFailed)
        {
            return Result.Fail<FixedAssetDto>(result.Errors).ToResultDto();
        }

        // The disposal journals and the status change share this transaction and commit only if
        // DisposeInternalAsync succeeds.
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var disposed = await DisposeInternalAsync(id, input);
        if (!disposed.IsFailed)
        {
            await uow.CompleteAsync();
        }
        return disposed;
    }

    private async Task<ResultDto<FixedAssetDto>> DisposeInternalAsync(Guid id, DisposeFixedAssetDto input)
    {
        // The repository GetAsync throws when the row is missing. Checking the status here rejects
        // a second disposal of the same asset.
        var asset = await fixedAssetRepository.GetAsync(id);
        if (asset.Status == FixedAssetStatusEnum.Disposed)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetAlreadyDisposed"]).ToResultDto();
        }

        var fixedAssetsRoot = await accountManager.GetParentAccountByIdentifierAsync("FixedAssets");
        if (fixedAssetsRoot.IsFailed || fixedAssetsRoot.Value == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["FixedAssetsRootNotFound"]).ToResultDto();
        }

        var accumDepRoot = await accountManager.GetParentAccountByIdentifierAsync("AccumulatedDepreciation");
        if (accumDepRoot.IsFailed || accumDepRoot.Value == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["AccumulatedDepreciationRootNotFound"]).ToResultDto();
        }

        var gainLossRoot = await accountManager.GetParentAccountByIdentifierAsync("AssetDisposalGainLoss");
        if (gainLossRoot.IsFailed || gainLossRoot.Value == null)
        {
            return Result.Fail<FixedAssetDto>(localizer["AssetDisposalGainLossRootNotFound"]).ToResultDto();
        }

        // Proceeds are rounded to 5 decimals before use, matching the rounding of the plug amount,
        // so the legs sum consistently. Zero or negative proceeds skip the cash/bank lookup and
        // the proceeds leg, and count as zero in the plug.
        var proceeds = decimal.Round(Math.Max(input.ProceedsAmount, decimal.Zero), 5);
        // The account stays null when there are no proceeds, so a disposal without proceeds needs
        // no cash/bank account id.
        Guid? proceedsAccountId = null;
        if (proceeds > decimal.Zero)
        {
            var proceedsResult = await ResolveCashBankChildAsync(input.ProceedsCashBankAccountId);
            if (proceedsResult.IsFailed)
            {
                return Result.Fail<FixedAssetDto>(proceedsResult.Errors).ToResultDto();
            }
            proceedsAccountId = proceedsResult.Value;
        }

        var disposalDate = DateTime.SpecifyKind(input.DisposalDate, DateTimeKind.Utc);
        // Every leg of one disposal shares this reference, which is derived from the asset id.
        var referenceId = $"FA-DISP-{id:N}";
        // Caller-supplied notes are used as given; otherwise a localized default that includes the
        // asset code is used.
        var notes = string.IsNullOrWhiteSpace(input.Notes)
            ? localizer["FixedAssetDisposalNotes", asset.Code].Value
            : input.Notes;

        var journals = new List<CreateJournalDto>();

        // Step 1: DR Accumulated Depreciation (reverses contra-asset).
        if (asset.AccumulatedDepreciation > decimal.Zero)
        {
            // This leg is skipped when nothing has been depreciated, for example when an asset is
            // disposed before any depreciation has been recorded.
            journals.Add(NewLeg(
                accumDepRoot.Value.Id,
                debit: asset.AccumulatedDepreciation,
                credit: null,
                disposalDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAssetDisposal));
        }

        // Step 2: DR Cash/Bank for the proceeds received.
        if (proceeds > decimal.Zero && proceedsAccountId.HasValue)
        {
            journals.Add(NewLeg(
                proceedsAccountId.Value,
                debit: proceeds,
                credit: null,
                disposalDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAssetDisposal));
        }

        // Step 3: CR FixedAssets root by the asset's cost (closes the column).
        journals.Add(NewLeg(
            fixedAssetsRoot.Value.Id,
            debit: null,
            credit: asset.Cost,
            disposalDate,
            referenceId,
            notes,
            EntryTypeEnum.FixedAssetDisposal));

        // Step 4: Plug the difference to AssetDisposalGainLoss. Positive means
        // a loss (the book value credited out exceeds the proceeds — DR side).
        // Negative means a gain (CR side).
        var diff = decimal.Round(asset.Cost - (asset.AccumulatedDepreciation + proceeds), 5);
        // Worked example: cost 10000, accumulated depreciation 6000 and proceeds 3000 give diff
        // 1000, which is posted as DR 1000 loss, so the debits of 6000, 3000 and 1000 equal the
        // 10000 credit. With proceeds of 5000 instead, diff is -1000 and becomes CR 1000 gain. A
        // diff of exactly zero adds no leg.
        if (diff > decimal.Zero)
        {
            journals.Add(NewLeg(
                gainLossRoot.Value.Id,
                debit: diff,
                credit: null,
                disposalDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAssetDisposal));
        }
        else if (diff < decimal.Zero)
        {
            journals.Add(NewLeg(
                gainLossRoot.Value.Id,
                debit: null,
                credit: -diff,
                disposalDate,
                referenceId,
                notes,
                EntryTypeEnum.FixedAssetDisposal));
        }

        // All legs go to the journal service in one call, so they are created as one batch under
        // the shared reference.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var journalResult = await journalAppService.CreateAsync(journals);

        if (journalResult.IsFailed)
        {
            return Result.Fail<FixedAssetDto>(journalResult.Errors).ToResultDto();
        }

        // Use the leg that credits FixedAssets root as the canonical disposal anchor.
        var disposalJournalId = journalResult.Value!
            .FirstOrDefault(j => j.AccountId == fixedAssetsRoot.Value.Id && j.Credit > decimal.Zero)?.Id
            ?? journalResult.Value!.First().Id;

        // The disposal date and the anchor journal id are stored on the asset, and the change is
        // flushed inside the open transaction.
        asset.MarkDisposed(disposalDate, disposalJournalId);
        await fixedAssetRepository.UpdateAsync(asset, autoSave: true);

        var enriched = await EnrichAsync(new List<FixedAssetEntity> { asset });
        return Result.Ok(enriched.First()).ToResultDto();
    }

    /// <summary>
    /// For TradePayables the root account itself is returned and any cash/bank id is ignored. Every
    /// other funding source requires a valid cash/bank child account.
    /// </summary>
    private async Task<Result<Guid>> ResolveFundingAccountAsync(FixedAssetFundingSourceEnum fundingSource, Guid? cashBankAccountId)
    {
        if (fundingSource == FixedAssetFundingSourceEnum.TradePayables)
        {
            var payablesRoot = await accountManager.GetParentAccountByIdentifierAsync("TradePayables");
            if (payablesRoot.IsFailed || payablesRoot.Value == null)
            {
                return Result.Fail<Guid>(localizer["TradePayablesRootNotFound"]);
            }
            return Result.Ok(payablesRoot.Value.Id);
        }

        return await ResolveCashBankChildAsync(cashBankAccountId);
    }

    /// <summary>
    /// Validates that the supplied account id is a child of CashBankAccount.
    /// Used for the funding leg of acquisition and the proceeds leg of disposal.
    /// </summary>
    private async Task<Result<Guid>> ResolveCashBankChildAsync(Guid? cashBankAccountId)
    {
        // A null or empty id fails before any account lookup.
        if (!cashBankAccountId.HasValue || cashBankAccountId == Guid.Empty)
        {
            return Result.Fail<Guid>(localizer["FixedAssetCashBankAccountRequired"]);
        }

        var cashBankRoot = await accountManager.GetParentAccountByIdentifierAsync("CashBankAccount");
        if (cashBankRoot.IsFailed || cashBankRoot.Value == null)
        {
            return Result.Fail<Guid>(localizer["CashBankRootNotFound"]);
        }

        var accountResult = await accountManager.GetAsync(cashBankAccountId.Value);
        if (accountResult.IsFailed || accountResult.Value == null)
        {
            return Result.Fail<Guid>(localizer["CashBankAccountNotFound"]);
        }

        // Only direct children of the cash/bank root pass; an account nested one level deeper has
        // a different parent and is rejected.
        if (accountResult.Value.ParentId != cashBankRoot.Value.Id)
        {
            return Result.Fail<Guid>(localizer["CashBankAccountNotChild"]);
        }

        return Result.Ok(accountResult.Value.Id);
    }

    /// <summary>
    /// Output order matches the input order, so callers can take the first element for a single
    /// entity.
    /// </summary>
    private async Task<List<FixedAssetDto>> EnrichAsync(List<FixedAssetEntity> entities)
    {
        if (entities.Count == 0)
        {
            return new List<FixedAssetDto>();
        }

        // Distinct ids mean one category query per batch however many assets share a category; a
        // category that no longer exists maps to a null name.
        var categoryIds = entities.Select(x => x.CategoryId).Distinct().ToList();
        var categories = await categoryRepository.GetListAsync(x => categoryIds.Contains(x.Id));
        var nameById = categories.ToDictionary(x => x.Id, x => x.Name);

        return entities
            .Select(x => FixedAssetMapper.ToFixedAssetDto(
                x,
                nameById.TryGetValue(x.CategoryId, out var name) ? name : null))
            .ToList();
    }

    /// <summary>
    /// Builds one journal leg stamped with the shared date, reference and notes. Each caller passes
    /// a positive amount on exactly one side and null on the other, following the class sign
    /// convention, and every leg is created with Verified status.
    /// </summary>
    private static CreateJournalDto NewLeg(
        Guid accountId,
        decimal? debit,
        decimal? credit,
        DateTime requestDate,
        string referenceId,
        string notes,
        EntryTypeEnum entryType) =>
        new()
        {
            AccountId = accountId,
            RequestDate = requestDate,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = decimal.Zero,
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = entryType,
            Status = JournalStatusEnum.Verified
        };

    /// <summary>
    /// Returns the id of the debit leg posted on the given account, falling back
    /// to the first debit leg, or <see cref="Guid.Empty"/> when there is none.
    /// </summary>
    private static Guid PickDebitJournalId(List<JournalDto>? created, Guid debitAccountId)
    {
        // For an acquisition batch of DR root and CR funding, the first leg matches here and its
        // id is returned.
        var pick = created!.FirstOrDefault(j => j.AccountId == debitAccountId && j.Debit > decimal.Zero);
        if (pick != null)
        {
            return pick.Id;
        }
        return created.FirstOrDefault(j => j.Debit > decimal.Zero)?.Id ?? Guid.Empty;
    }
}
