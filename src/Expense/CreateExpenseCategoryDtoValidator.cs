/*
 * Rejects a create-category request whose Name is null, empty or only whitespace, and reports it
 * under the name Name.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// CreateExpenseCategoryDto 验证器
/// </summary>
public sealed class CreateExpenseCategoryDtoValidator : AbstractValidator<CreateExpenseCategoryDto>
{
    public CreateExpenseCategoryDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // The localized message becomes a plain string once, when the validator is built.
        RuleFor(x => x.Name)
            .NotEmpty()
                .WithName(nameof(CreateExpenseCategoryDto.Name))
                .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"]);
    }
}
