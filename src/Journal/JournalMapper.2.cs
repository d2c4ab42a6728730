/*
 * Converts between journal shapes with extension methods. A stored entity becomes an outward DTO,
 * a list-filter DTO becomes query arguments, and a create DTO becomes creation arguments using an
 * id the caller supplies. Each method builds a new object and copies fields by name, so a field
 * added on either side needs a matching line here to be carried across.
 */
using System;
using RenneVel.GeneralLedger.Args.Journal;

namespace RenneVel.GeneralLedger.Journal;

public static class JournalMapper
{
    /// <summary>
    /// Copies every entity field shown into the DTO through named constructor arguments, so the
    /// order of the lines does not matter.
    /// </summary>
    public static JournalDto ToJournalDto(this JournalEntity source)
    {
        return new JournalDto(
            Id: source.Id,
            AccountId: source.AccountId,
            RequestDate: source.RequestDate,
            Debit: source.Debit,
            Credit: source.Credit,
            ForeignCurrencyDebit: source.ForeignCurrencyDebit,
            ForeignCurrencyCredit: source.ForeignCurrencyCredit,
            Notes: source.Notes,
            ReferenceId: source.ReferenceId,
            ExchangeRate: source.ExchangeRate,
            OrderId: source.OrderId,
            OriginalJournalId: source.OriginalJournalId,
            TransactionType: source.TransactionType,
            EntryType: source.EntryType,
            Status: source.Status,
            UserShiftId: source.UserShiftId
        );
    }

    /// <summary>
    /// The From/To range pairs and both the Contains and Equals reference filters are copied
    /// unchanged, with no check that From comes before To.
    /// </summary>
    public static JournalCreateFilteredQueryArgs ToJournalCreateFilteredQueryArgs(this JournalGetListDto source)
    {
        return new JournalCreateFilteredQueryArgs
        {
            AccountId = source.AccountId,
            RequestDateFrom = source.RequestDateFrom,
            RequestDateTo = source.RequestDateTo,
            DebitFrom = source.DebitFrom,
            DebitTo = source.DebitTo,
            CreditFrom = source.CreditFrom,
            CreditTo = source.CreditTo,
            ReferenceIdContains = source.ReferenceIdContains,
            ReferenceIdEquals = source.ReferenceIdEquals,
            OrderId = source.OrderId,
            ExchangeRateFrom = source.ExchangeRateFrom,
            ExchangeRateTo = source.ExchangeRateTo,
            Status = source.Status,
            EntryType = source.EntryType,
            TransactionType = source.TransactionType,
        };
    }

    /// <summary>
    /// Missing amounts become 0. For example, a DTO with only Debit = 100 yields Debit 100, Credit
    /// 0 and both foreign-currency amounts 0. Every other field is copied as given, including any
    /// null.
    /// </summary>
    public static CreateJournalArgs ToCreateJournalArgs(this CreateJournalDto source, Guid id)
    {
        return new CreateJournalArgs
        {
            Id = id,
            AccountId = source.AccountId,
            RequestDate = source.RequestDate,
            Debit = source.Debit ?? 0,
            Credit = source.Credit ?? 0,
            ForeignCurrencyDebit = source.ForeignCurrencyDebit ?? 0,
            ForeignCurrencyCredit = source.ForeignCurrencyCredit ?? 0,
            Notes = source.Notes,
            ReferenceId = source.ReferenceId,
            ExchangeRate = source.ExchangeRate,
            OrderId = source.OrderId,
            EntryType = source.EntryType,
            TransactionType = source.TransactionType,
            OriginalJournalId = source.OriginalJournalId,
            Status = source.Status,
            UserShiftId = source.UserShiftId,
        };
    }
}
