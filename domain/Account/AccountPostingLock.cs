/*
 * Holds a named distributed lock from the moment it is taken until the current unit of work is
 * disposed. A second caller on the same key waits up to thirty seconds, then fails with an
 * AbpException.
 */
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Account;

/// <summary>Serialises postings on one key (a reference, a party leaf) until the current unit of work ends.</summary>
public interface IAccountPostingLock
{
    Task AcquireAsync(string key);
}

public class AccountPostingLock : IAccountPostingLock, ITransientDependency
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly IAbpDistributedLock DistributedLock;
    private readonly IUnitOfWorkManager UnitOfWorkManager;

    public AccountPostingLock(IAbpDistributedLock distributedLock, IUnitOfWorkManager unitOfWorkManager)
    {
        DistributedLock = distributedLock;
        UnitOfWorkManager = unitOfWorkManager;
    }

    public async Task AcquireAsync(string key)
    {
        // Fails before locking when no unit of work is active, since nothing would then release
        // the handle.
        var unitOfWork = UnitOfWorkManager.Current
            ?? throw new AbpException("A posting lock is taken inside a unit of work.");
        var handle = await DistributedLock.TryAcquireAsync(key, Timeout)
            ?? throw new AbpException($"The posting lock '{key}' could not be taken.");
        // The Disposed event handler is synchronous, so the asynchronous release is blocked on.
        unitOfWork.Disposed += (_, _) => handle.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
