using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger;

/* Inherit your application services from this class.
 */
public abstract class GeneralLedgerAppService : ApplicationService
{
    /// <summary>
    /// Binds localization and object mapping to this module's resource and mapper context, so
    /// derived services need not set them.
    /// </summary>
    protected GeneralLedgerAppService()
    {
        LocalizationResource = typeof(Localization.GeneralLedgerResource);
        ObjectMapperContext = typeof(GeneralLedgerApplicationModule);
    }
}
