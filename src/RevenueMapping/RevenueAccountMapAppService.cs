/*
 * Stores the patient and insurer revenue accounts for each modality group. SaveAsync checks both
 * accounts first, then inserts or updates the row for the input's modality group and returns it.
 * DeleteAsync removes a row by id, and GetListAsync returns every mapping with both account codes
 * joined in from the account repository. Writes use autoSave, so they are saved right away.
 * SaveAsync and DeleteAsync also require the ManageRoles permission, on top of the class-level
 * ChartOfAccounts permission.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.RevenueMapping;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.RevenueMapping;

/// <summary>
/// Maintains the patient and insurer revenue accounts for each modality group.
/// </summary>
[Authorize("GeneralLedger.ChartOfAccounts")]
public class RevenueAccountMapAppService : GeneralLedgerAppService, IRevenueAccountMapAppService
{
    private readonly IRepository<RevenueAccountMapEntity, Guid> MapRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IStringLocalizer<Localization.GeneralLedgerResource> Localizer;

    public RevenueAccountMapAppService(
        IRepository<RevenueAccountMapEntity, Guid> mapRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        IStringLocalizer<Localization.GeneralLedgerResource> localizer)
    {
        MapRepository = mapRepository;
        AccountRepository = accountRepository;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.ChartOfAccounts.ManageRoles")]
    public async Task<ResultDto<RevenueAccountMapDto>> SaveAsync(SaveRevenueAccountMapInput input)
    {
        // Validation runs before any lookup or write. An invalid account therefore leaves the
        // stored mapping untouched, and the first localized error is returned.
        var invalid = await ValidateAccountsAsync(input);
        if (invalid != null)
            return Result.Fail<RevenueAccountMapDto>(invalid).ToResultDto();

        // Matches on modality group, not on any id in the input, so saving the same group twice
        // updates the existing row.
        var existing = await MapRepository.FirstOrDefaultAsync(x => x.ModalityGroupId == input.ModalityGroupId);

        if (existing == null)
        {
            existing = RevenueAccountMapEntity.Create(new CreateRevenueAccountMapArgs
            {
                Id = GuidGenerator.Create(),
                ModalityGroupId = input.ModalityGroupId,
                ModalityGroupName = input.ModalityGroupName,
                PatientRevenueAccountId = input.PatientRevenueAccountId,
                InsurerRevenueAccountId = input.InsurerRevenueAccountId,
            });
            await MapRepository.InsertAsync(existing, autoSave: true);
        }
        else
        {
            // The update args carry no ModalityGroupId, so a row's group stays fixed after
            // creation.
            existing.Update(new UpdateRevenueAccountMapArgs
            {
                ModalityGroupName = input.ModalityGroupName,
                PatientRevenueAccountId = input.PatientRevenueAccountId,
                InsurerRevenueAccountId = input.InsurerRevenueAccountId,
            });
            await MapRepository.UpdateAsync(existing, autoSave: true);
        }

        return Result.Ok(new RevenueAccountMapDto
        {
            Id = existing.Id,
            ModalityGroupId = existing.ModalityGroupId,
            ModalityGroupName = existing.ModalityGroupName,
            PatientRevenueAccountId = existing.PatientRevenueAccountId,
            InsurerRevenueAccountId = existing.InsurerRevenueAccountId,
        }).ToResultDto();
    }

    [Authorize("GeneralLedger.ChartOfAccounts.ManageRoles")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        // Returns Ok whenever the repository call completes; no existence check is made here.
        await MapRepository.DeleteAsync(id, autoSave: true);
        return Result.Ok().ToResultDto();
    }

    private async Task<string?> ValidateAccountsAsync(SaveRevenueAccountMapInput input)
    {
        // Loads both accounts in one query. If both ids are the same, a single row serves both
        // checks.
        var accounts = await (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Id == input.PatientRevenueAccountId || a.Id == input.InsurerRevenueAccountId)
            .ToListAsync();

        // Checks the patient account, then the insurer account, and returns the first failure. For
        // each account the order is: not found, not postable, then a default type other than
        // Income.
        foreach (var accountId in new[] { input.PatientRevenueAccountId, input.InsurerRevenueAccountId })
        {
            var account = accounts.FirstOrDefault(a => a.Id == accountId);
            if (account == null) return Localizer["ChartOfAccountsRoleAccountNotFound"];
            if (!account.IsPostable) return Localizer["ChartOfAccountsRoleNotPostable"];
            if (account.DefaultType != AccountDefaultTypeEnum.Income) return Localizer["ChartOfAccountsRoleNatureMismatch"];
        }

        return null;
    }

    public async Task<ResultDto<List<RevenueAccountMapDto>>> GetListAsync()
    {
        var entities = await MapRepository.GetListAsync();

        // Collects the distinct account ids of all mappings, so every code loads in one query
        // instead of one query per mapping.
        var accountIds = entities
            .SelectMany(m => new[] { m.PatientRevenueAccountId, m.InsurerRevenueAccountId })
            .Distinct()
            .ToList();

        var accounts = await (await AccountRepository.GetQueryableAsync())
            .Where(a => accountIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Code })
            .ToListAsync();

        // If an account is missing from the lookup, its code is left null and the list still
        // succeeds.
        var result = entities.Select(m => new RevenueAccountMapDto
        {
            Id = m.Id,
            ModalityGroupId = m.ModalityGroupId,
            ModalityGroupName = m.ModalityGroupName,
            PatientRevenueAccountId = m.PatientRevenueAccountId,
            InsurerRevenueAccountId = m.InsurerRevenueAccountId,
            PatientRevenueAccountCode = accounts.FirstOrDefault(a => a.Id == m.PatientRevenueAccountId)?.Code,
            InsurerRevenueAccountCode = accounts.FirstOrDefault(a => a.Id == m.InsurerRevenueAccountId)?.Code,
        }).ToList();

        return Result.Ok(result).ToResultDto();
    }
}
