/*
 * Exposes JournalAppService's list and create paths that skip caller authorization as an
 * injectable transient service. Each method passes its input on unchanged and returns the app
 * service's result as it is.
 */
using Melteria.Shared.Common;

using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;

namespace RenneVel.GeneralLedger.Journal
{
    // Thin public shim around JournalAppService's methods that skip caller authorization.
    public class TrustedJournalService : ITransientDependency
    {
        private readonly JournalAppService _journalAppService;

        public TrustedJournalService(JournalAppService journalAppService)
        {
            _journalAppService = journalAppService;
        }

        /// <summary>
        /// Returns the paged list already wrapped in ResultDto by JournalAppService.
        /// </summary>
        public Task<ResultDto<PagedResultDto<JournalDto>>> GetListAsync(JournalGetListDto input)
            => _journalAppService.GetListWithoutCallerAuthorizationAsync(input);

        public Task<ResultDto<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input)
            => _journalAppService.CreateWithoutCallerAuthorizationAsync(input);
    }
}
