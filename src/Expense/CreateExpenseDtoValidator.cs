/*
 * Checks a new expense before it is saved. An amount and a category are always checked, a
 * cash/bank account is checked for cash/bank and cheque settlement, and number and date are
 * checked for cheques. Each RuleFor runs on its own, so one request can report several failures.
 * For the account rule, When covers both NotNull and Must, so the id must be present and not an
 * empty Guid.
 */
using System;
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Expense;

/// <summary>
/// CreateExpenseDto 验证器
/// </summary>
public sealed class CreateExpenseDtoValidator : AbstractValidator<CreateExpenseDto>
{
    public CreateExpenseDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // Zero and any negative amount fail, while 0.01 passes.
        RuleFor(x => x.Amount)
            .GreaterThan(0m)
                .WithName(nameof(CreateExpenseDto.Amount))
                .WithMessage(localizer["ExpenseAmountMustBePositive"]);

        RuleFor(x => x.CategoryId)
            .NotEmpty()
                .WithName(nameof(CreateExpenseDto.CategoryId))
                .WithMessage(localizer["ExpenseCategoryRequired"]);

        // 现金/银行或支票结算需选择现金/银行账户
        RuleFor(x => x.CashBankAccountId)
            .NotNull().Must(id => !id.HasValue || id.Value != Guid.Empty)
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.CashBank || x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(CreateExpenseDto.CashBankAccountId))
                .WithMessage(localizer["CashBankAccountRequired"]);

        // 支票支付时校验支票信息
        RuleFor(x => x.ChequeNumber)
            .NotEmpty()
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(CreateExpenseDto.ChequeNumber))
                .WithMessage(localizer["ChequeNumberRequired"]);
        // This is separate from the empty check, so a number over 64 characters fails with the
        // default length message.
        RuleFor(x => x.ChequeNumber)
            .MaximumLength(64)
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(CreateExpenseDto.ChequeNumber));

        RuleFor(x => x.ChequeDate)
            .NotNull()
                .When(x => x.SettlementType == ExpenseSettlementTypeEnum.Cheque)
                .WithName(nameof(CreateExpenseDto.ChequeDate))
                .WithMessage(localizer["ChequeDateRequired"]);

        // Applies whatever the settlement type, and a null bank name passes because length rules
        // skip null.
        RuleFor(x => x.ChequeBankName)
            .MaximumLength(128)
                .WithName(nameof(CreateExpenseDto.ChequeBankName));
    }
}
