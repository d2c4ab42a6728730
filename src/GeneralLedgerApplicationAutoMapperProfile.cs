/*
 * Holds this assembly's AutoMapper maps, found by the module's AddMaps scan; none are defined yet.
 */
using AutoMapper;

namespace RenneVel.GeneralLedger;

public class GeneralLedgerApplicationAutoMapperProfile : Profile
{
    public GeneralLedgerApplicationAutoMapperProfile()
    {
    }
}
