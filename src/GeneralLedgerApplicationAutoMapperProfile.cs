using AutoMapper;

namespace RenneVel.GeneralLedger;

public class GeneralLedgerApplicationAutoMapperProfile : Profile
{
    public GeneralLedgerApplicationAutoMapperProfile()
    {
    }
}
