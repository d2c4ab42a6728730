/*
 * Applies the create validator's rules to an edited expense: a positive amount, a category, a
 * cash/bank account for cash/bank or cheque settlement, and a cheque number and date when paying
 * by cheque.
 */
using System;
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// UpdateExpenseDto 验证器
/// </summary>
public sealed class UpdateExpenseDtoValidator : AbstractValidator<UpdateExpenseDto>
{
    public UpdateExpenseDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Amount)
            .GreaterThan(0m)
                .WithName(nameof(UpdateExpenseDto.Amount))
                .WithMessage(localizer["ExpenseAmountMustBePositive"]);

        RuleFor(x => x.CategoryId)
            .NotEmpty()
                .WithName(nameof(UpdateExpenseDto.CategoryId))
                .WithMessage(localizer["ExpenseCategoryRequired"]);

        // When applies to both NotNull and Must, so for these two settlement types the id must be
        // present and not Guid.Empty. For other types any value passes, even null.
        RuleFor(x => x.CashBankAccountId)
            .NotNull().Must(id => !id.HasValue || id.Value != Guid.Empty)
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.CashBank || x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(UpdateExpenseDto.CashBankAccountId))
                .WithMessage(localizer["CashBankAccountRequired"]);

        RuleFor(x => x.ChequeNumber)
            .NotEmpty()
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(UpdateExpenseDto.ChequeNumber))
                .WithMessage(localizer["ChequeNumberRequired"]);
        // Up to 64 characters, so a longer cheque number fails even when the empty check above
        // passes.
        RuleFor(x => x.ChequeNumber)
            .MaximumLength(64)
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(UpdateExpenseDto.ChequeNumber));

        RuleFor(x => x.ChequeDate)
            .NotNull()
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(UpdateExpenseDto.ChequeDate))
                .WithMessage(localizer["ChequeDateRequired"]);

        // Checked for every settlement type, but null passes.
        RuleFor(x => x.ChequeBankName)
            .MaximumLength(128)
                .WithName(nameof(UpdateExpenseDto.ChequeBankName));
    }
}
