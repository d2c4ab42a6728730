/*
 * Wraps the account-type repository in FluentResults results. A missing id comes back as a failed
 * result, while queries, inserts and deletes report success unless the repository throws.
 */
using FluentResults;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenneVel.GeneralLedger.AccountType;

public interface IAccountTypeManager
{
    Task<Result<AccountTypeEnumEntity>> GetAsync(int id);

    Task<Result<IQueryable<AccountTypeEnumEntity>>> GetQueryableAsync();

    Task<Result<IQueryable<AccountTypeEnumEntity>>> CreateFilteredQuery(string? name);

    Task<Result<AccountTypeEnumEntity>> CreateAsync(AccountTypeEnumEntity entity);

    Task DeleteAsync(int id);
}

public class AccountTypeManager(IRepository<AccountTypeEnumEntity, int> repository) : DomainService, IAccountTypeManager
{
    public async Task<Result<AccountTypeEnumEntity>> GetAsync(int id)
    {
        var entity = await repository.FindAsync(id);
        return entity == null ? Result.Fail($"Account type {id} was not found.") : Result.Ok(entity);
    }

    public async Task<Result<IQueryable<AccountTypeEnumEntity>>> GetQueryableAsync() =>
        Result.Ok(await repository.GetQueryableAsync());

    /// <summary>
    /// A null or blank name returns every account type; any other text keeps those whose name
    /// contains it.
    /// </summary>
    public async Task<Result<IQueryable<AccountTypeEnumEntity>>> CreateFilteredQuery(string? name) =>
        Result.Ok((await repository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!)));

    /// <summary>
    /// autoSave writes the insert at once rather than at the end of the unit of work.
    /// </summary>
    public async Task<Result<AccountTypeEnumEntity>> CreateAsync(AccountTypeEnumEntity entity) =>
        Result.Ok(await repository.InsertAsync(entity, autoSave: true));

    /// <summary>
    /// Deletes by id and returns a plain Task, not a Result like the other members.
    /// </summary>
    public Task DeleteAsync(int id) => repository.DeleteAsync(id);
}
