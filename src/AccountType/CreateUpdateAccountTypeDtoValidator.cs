using RenneVel.GeneralLedger.AccountType;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace gardenor.lims.adminpanel.Country;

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
