/*
 * Checks the account type create/update DTO. Name must not be empty, or the localized error
 * message under key ErrorCode:GeneralLedger:412, formatted with "Name" and "Account Type", is
 * reported under the localized "Name" label.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.AccountType;

public sealed class CreateUpdateAccountTypeDtoValidator : AbstractValidator<CreateUpdateAccountTypeDto>
{
    public CreateUpdateAccountTypeDtoValidator(IStringLocalizer<RenneVel.GeneralLedger.Localization.GeneralLedgerResource> localizer)
    {
        RuleFor(c => c.Name)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Account Type"])
            .WithName(localizer["Name"]);
    }
}
