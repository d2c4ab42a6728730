/*
 * Gives the branch-scope value equality over both its settings and lets it be split into its
 * branch ids and unassigned flag.
 */
using System;
using System.Collections.Generic;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
    private readonly partial record struct BranchScope : IEquatable<BranchScope>
    {
        /// <summary>
        /// The default array comparer checks reference identity, so two scopes holding separate
        /// arrays with the same ids are unequal.
        /// </summary>
        public bool Equals(BranchScope other) =>
            EqualityComparer<Guid[]>.Default.Equals(BranchIds, other.BranchIds) &&
            EqualityComparer<bool>.Default.Equals(IncludeUnassigned, other.IncludeUnassigned);

        /// <summary>
        /// Enables syntax like var (ids, includeUnassigned) = scope.
        /// </summary>
        public void Deconstruct(out Guid[] BranchIds, out bool IncludeUnassigned)
        {
            BranchIds = this.BranchIds;
            IncludeUnassigned = this.IncludeUnassigned;
        }
    }
}
