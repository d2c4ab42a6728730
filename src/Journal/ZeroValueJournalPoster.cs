/*
 * Injects JournalAppService and passes a batch of journals to its create path that permits zero
 * values, returning that call's result unchanged.
 */
using Melteria.Shared.Common;

using Volo.Abp.DependencyInjection;

namespace RenneVel.GeneralLedger.Journal
{
    // Thin public surface for posting journals that are allowed to carry a zero value.
    public class ZeroValueJournalPoster : ITransientDependency
    {
        private readonly JournalAppService _journalAppService;

        public ZeroValueJournalPoster(JournalAppService journalAppService)
        {
            _journalAppService = journalAppService;
        }

        /// <summary>
        /// Takes several journals in one call and returns the created ones as a list.
        /// </summary>
        public Task<ResultDto<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input)
            => _journalAppService.CreateAllowingZeroValueAsync(input);
    }
}
