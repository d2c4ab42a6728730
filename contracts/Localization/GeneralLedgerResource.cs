/*
 * Empty marker class that names the GeneralLedger localization resource.
 */
using Volo.Abp.Localization;

namespace RenneVel.GeneralLedger.Localization;

[LocalizationResourceName("GeneralLedger")]
public class GeneralLedgerResource
{
}
