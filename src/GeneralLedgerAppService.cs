using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger;

/* Inherit your application services from this class.
 */
public abstract class GeneralLedgerAppService : ApplicationService
{
    /// <summary>
    /// Binds localization and object mapping to this module's resource and mapper context, so
    /// derived services need not set them.
    /// </summary>
    protected GeneralLedgerAppService()
    {
        LocalizationResource = typeof(Localization.GeneralLedgerResource);
        ObjectMapperContext = typeof(GeneralLedgerApplicationModule);
    }

    /// <summary>
    /// Runs the work in a new transactional unit of work: a failed result rolls back everything it
    /// wrote, a successful one commits.
    /// </summary>
    protected Task<TResult> BeginTransaction<TInput, TResult>(Func<TInput, Task<TResult>> work, TInput input)
        where TResult : ResultDto => BeginTransaction(() => work(input));

    protected Task<TResult> BeginTransaction<TFirst, TSecond, TResult>(Func<TFirst, TSecond, Task<TResult>> work, TFirst first, TSecond second)
        where TResult : ResultDto => BeginTransaction(() => work(first, second));

    private async Task<TResult> BeginTransaction<TResult>(Func<Task<TResult>> work) where TResult : ResultDto
    {
        using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var result = await work();
        if (result.IsFailed)
            await uow.RollbackAsync();
        else
            await uow.CompleteAsync();
        return result;
    }
}
