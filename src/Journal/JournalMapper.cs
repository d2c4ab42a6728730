/*
 * Converts journal data between entity, DTO and argument shapes through extension methods, as
 * plain field-by-field copies with no lookups or validation. Only the create mapping changes
 * values, turning null amounts into defaults. Dimensions are copied as they stand on the create
 * DTO, so values set by JournalDimensionStamper reach the args only if stamping runs first.
 */
using RenneVel.GeneralLedger.Args.Journal;

namespace RenneVel.GeneralLedger.Journal
{
    public static class JournalMapper
    {
        public static JournalDto ToJournalDto(this JournalEntity source)
        {
            // Arguments are positional, so their order must follow the JournalDto constructor's
            // parameters; swapping two of the same type, such as Debit and Credit, would still
            // compile.
            return new JournalDto(source.Id, source.AccountId, source.RequestDate, source.Debit, source.Credit, source.ForeignCurrencyDebit, source.ForeignCurrencyCredit, source.Notes, source.ReferenceId, source.ExchangeRate, source.OrderId, source.OriginalJournalId, source.TransactionType, source.EntryType, source.Status, source.UserShiftId, source.BranchId, source.PartyType, source.PartyId, source.ServiceMonth);
        }

        public static JournalCreateFilteredQueryArgs ToJournalCreateFilteredQueryArgs(this JournalGetListDto source)
        {
            // Each From and To bound is passed through unchanged, so an unset bound stays unset
            // rather than being defaulted.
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
                TransactionType = source.TransactionType
            };
        }

        public static CreateJournalArgs ToCreateJournalArgs(this CreateJournalDto source, Guid id)
        {
            return new CreateJournalArgs
            {
                Id = id,
                AccountId = source.AccountId,
                RequestDate = source.RequestDate,
                Debit = source.Debit ?? default,
                Credit = source.Credit ?? default,
                ForeignCurrencyDebit = source.ForeignCurrencyDebit ?? default,
                ForeignCurrencyCredit = source.ForeignCurrencyCredit ?? default,
                Notes = source.Notes,
                ReferenceId = source.ReferenceId,
                ExchangeRate = source.ExchangeRate,
                OrderId = source.OrderId,
                EntryType = source.EntryType,
                TransactionType = source.TransactionType,
                OriginalJournalId = source.OriginalJournalId,
                Status = source.Status,
                UserShiftId = source.UserShiftId,
                BranchId = source.BranchId,
                PartyType = source.PartyType,
                PartyId = source.PartyId,
                ServiceMonth = source.ServiceMonth
            };
        }
    }
}
