namespace RenneVel.GeneralLedger.Journal;

// The members are every name under which the services set or test a journal's kind and state;
// one kind set under two names is one member with an alias (Reverse = Reversal).

public enum TransactionTypeEnum
{
    Normal = 1, Debit, Credit, DoubleEntry, Reversal, Reverse = Reversal, Incur = 7, Posting, System, Manual, Journal, Initial,
    BillCreated, BillReversed, Account, Voucher, Revision, Exchange, DefaultTransaction, Company, Commercial
}

public enum EntryTypeEnum
{
    None = 0, Normal, StandardEntry, GroupEntry, GeneralJournal, Debit, Both, Reversal, Adjustment, AdjustLiability,
    Payment, Payable, TradePayable, PayableSettlement, AutomaticVendorPayableConfirmation, CardSettlement, Deposit,
    BranchFunding, BillPosted, BillReversed, Vat, DoubtfulClaimsProvision, FixedAsset, FixedAssetAcquisition,
    FixedAssetDepreciation, FixedAssetDisposal
}

public enum JournalStatusEnum
{
    Draft = 1, Pending, SentToApproval, Approved, Verified, Posted, Active, Open, Reversed, Voided, Void, Invalid, Rejected
}

public enum JournalPartyType
{
    Patient = 1, Insurer, Physician, Supplier, ChartOfAccounts, Doctor = Physician, Vendor = Supplier
}
