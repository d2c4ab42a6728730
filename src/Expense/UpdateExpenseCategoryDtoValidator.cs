/*
 * Rejects an update-category request whose Name is null, empty or only whitespace, and reports it
 * under the name Name.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// UpdateExpenseCategoryDto 验证器
/// </summary>
public sealed class UpdateExpenseCategoryDtoValidator : AbstractValidator<UpdateExpenseCategoryDto>
{
    public UpdateExpenseCategoryDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // As in the create validator, the message is resolved once at construction, in the culture
        // current then.
        RuleFor(x => x.Name)
            .NotEmpty()
                .WithName(nameof(UpdateExpenseCategoryDto.Name))
                .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"]);
    }
}
