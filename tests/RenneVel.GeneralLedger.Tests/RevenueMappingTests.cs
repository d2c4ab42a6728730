/*
 * Checks revenue-account maps per modality group through the API and through
 * IRevenueAccountResolver read directly from the host's services. Settings are changed in the
 * shared configuration during the test and cleared in a finally block, so other tests in the
 * collection see them unset.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneVel.GeneralLedger.RevenueMapping;
using Volo.Abp.Uow;

namespace RenneVel.GeneralLedger.Tests;

[Collection(nameof(HostCollection))]
public class RevenueMappingTests(HostFixture host)
{
    /// <summary>
    /// Each call gets its own service scope and unit of work, so the resolver reads the maps and
    /// settings as they stand at that moment.
    /// </summary>
    private async Task<T> ResolveAsync<T>(Func<IRevenueAccountResolver, Task<T>> call)
    {
        using var scope = host.Factory.Services.CreateScope();
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
        return await call(scope.ServiceProvider.GetRequiredService<IRevenueAccountResolver>());
    }

    [Fact]
    public async Task Maps_are_saved_listed_and_deleted_and_the_resolver_reads_them_per_modality_group()
    {
        var patient = await host.AccountAsync("RM-PAT", 4, 2);
        var insurer = await host.AccountAsync("RM-INS", 4, 2);
        var lab = await host.AccountAsync("RM-LAB", 4, 2);
        var debit = await host.AccountAsync("RM-DR", 4, 1);
        var group = Guid.NewGuid();

        // The RM-DR account, made with 1 instead of 2 as its last argument, is refused as a
        // patient revenue account.
        var refused = await host.SendAsync(HttpMethod.Post, "/api/app/revenue-account-map/save",
            new { modalityGroupId = group, patientRevenueAccountId = debit, insurerRevenueAccountId = insurer });
        Assert.Contains("does not match the role", refused.ToJsonString());
        // The first save swaps patient and insurer. The second save for the same group keeps the
        // same id, so saving replaces that group's map, and the listed codes match the second
        // save.
        var saved = await host.SendAsync(HttpMethod.Post, "/api/app/revenue-account-map/save",
            new { modalityGroupId = group, modalityGroupName = "CT", patientRevenueAccountId = insurer, insurerRevenueAccountId = patient });
        var resaved = await host.SendAsync(HttpMethod.Post, "/api/app/revenue-account-map/save",
            new { modalityGroupId = group, modalityGroupName = "CT", patientRevenueAccountId = patient, insurerRevenueAccountId = insurer });
        Assert.Equal(saved.Id(), resaved.Id());
        var row = (await host.SendAsync(HttpMethod.Get, "/api/app/revenue-account-map"))["value"]!.AsArray()
            .Single(m => m!["modalityGroupId"]!.GetValue<Guid>() == group)!;
        Assert.Equal(("RM-PAT", "RM-INS"), (row["patientRevenueAccountCode"]!.GetValue<string>(), row["insurerRevenueAccountCode"]!.GetValue<string>()));

        var configuration = host.Factory.Services.GetRequiredService<IConfiguration>();
        // With the resolution setting unset, the resolver returns null even though a map exists.
        Assert.Null(await ResolveAsync(r => r.ResolveAsync(group, true)));
        configuration["Settings:GeneralLedger.RevenueAccountResolution"] = "PerModalityGroup";
        // The lab code is given with spaces, yet it resolves to RM-LAB.
        configuration["Settings:GeneralLedger.LabRevenueAccountCode"] = " RM-LAB ";
        try
        {
            // The boolean picks the insurer account when true and the patient account when false.
            Assert.Equal(insurer, await ResolveAsync(r => r.ResolveAsync(group, true)));
            Assert.Equal(patient, await ResolveAsync(r => r.ResolveAsync(group, false)));
            Assert.Equal(lab, await ResolveAsync(r => r.ResolveLabAsync()));

            // After the map is deleted, the group resolves to null again.
            await host.SendAsync(HttpMethod.Delete, $"/api/app/revenue-account-map/{saved.Id()}");
            Assert.Null(await ResolveAsync(r => r.ResolveAsync(group, true)));
        }
        finally
        {
            // Setting the keys to null clears the overrides from the shared configuration.
            configuration["Settings:GeneralLedger.RevenueAccountResolution"] = null;
            configuration["Settings:GeneralLedger.LabRevenueAccountCode"] = null;
        }
    }
}
