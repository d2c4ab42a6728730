/*
 * Data contracts for the doubtful-claims provision. One input, an as-of day plus four bucket
 * rates, serves both the preview and the posting. Both return the target allowance, the current
 * allowance and the increment; the posting also reports whether anything was posted.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Provisions;

/// <summary>The as-of day (today when unset) and the provision rate of each aging bucket, in percent.</summary>
public class DoubtfulClaimsProvisionInput
{
    public DateTime? AsOf { get; set; }
    /// <summary>
    /// A percent, not a fraction: 5 means five percent.
    /// </summary>
    public decimal CurrentRatePercent { get; set; }
    public decimal Days31To60RatePercent { get; set; }
    public decimal Days61To90RatePercent { get; set; }
    public decimal Over90RatePercent { get; set; }
}

public class DoubtfulClaimsProvisionBucketDto
{
    public string Bucket { get; set; } = string.Empty;
    public decimal Base { get; set; }
    public decimal RatePercent { get; set; }
    public decimal Provision { get; set; }
}

public class DoubtfulClaimsProvisionPreviewDto
{
    public DateTime AsOf { get; set; }
    public List<DoubtfulClaimsProvisionBucketDto> Buckets { get; set; } = new();
    /// <summary>
    /// Target, current and increment appear in both preview and result, but only the preview
    /// carries the per-bucket detail.
    /// </summary>
    public decimal TargetAllowance { get; set; }
    public decimal CurrentAllowance { get; set; }
    public decimal Increment { get; set; }
}

public class DoubtfulClaimsProvisionResultDto
{
    public DateTime AsOf { get; set; }
    public decimal TargetAllowance { get; set; }
    public decimal CurrentAllowance { get; set; }
    public decimal Increment { get; set; }
    public bool Posted { get; set; }
}

public interface IDoubtfulClaimsProvisionAppService : IApplicationService
{
    Task<ResultDto<DoubtfulClaimsProvisionPreviewDto>> PreviewAsync(DoubtfulClaimsProvisionInput input);

    /// <summary>
    /// Takes the same input as PreviewAsync, so a previewed set of rates can be posted unchanged.
    /// </summary>
    Task<ResultDto<DoubtfulClaimsProvisionResultDto>> PostAsync(DoubtfulClaimsProvisionInput input);
}
