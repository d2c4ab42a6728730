using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger;

public abstract class GeneralLedgerAppService : ApplicationService
{
    protected GeneralLedgerAppService()
    {
        LocalizationResource = typeof(Localization.GeneralLedgerResource);
        ObjectMapperContext = typeof(GeneralLedgerApplicationModule);
    }
}
