/*
 * Checks a fixed asset disposal request: proceeds must not be negative, and any positive proceeds
 * need a cash or bank account id, with localized messages.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class DisposeFixedAssetDtoValidator : AbstractValidator<DisposeFixedAssetDto>
{
	public DisposeFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
	{
		RuleFor(x => x.ProceedsAmount).GreaterThanOrEqualTo(0m).WithMessage(localizer["FixedAssetProceedsMustBeNonNegative"]);
		// Zero proceeds skip the account check, so a disposal with 0m proceeds passes even when
		// ProceedsCashBankAccountId is null.
		RuleFor(x => x.ProceedsCashBankAccountId).NotNull().When(x => x.ProceedsAmount > 0m, ApplyConditionTo.AllValidators).WithMessage(localizer["FixedAssetProceedsAccountRequired"]);
	}
}
