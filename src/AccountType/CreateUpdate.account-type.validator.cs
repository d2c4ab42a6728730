/*
 * Checks that an account type create or update request has a non-empty name, and reports failures
 * with a localized message for the Name field.
 */
using FluentValidation;
using RenneVel.GeneralLedger.Localization;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.AccountType;

public sealed class CreateUpdateAccountTypeDtoValidator: AbstractValidator<CreateUpdateAccountTypeDto>
{
    public CreateUpdateAccountTypeDtoValidator(
    IStringLocalizer<GeneralLedgerResource> localizer )
    {
        RuleFor(c => c.Name).NotEmpty().WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Account Type"]).WithName("Name");
    }
}
