using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BRASATEC.Analysis.Utilities.Abstractions
{
    /// <summary>
    /// Gives each respondent's utility draws; a draw is addressed by respondent id and 0-based
    /// draw index.
    /// </summary>
    public interface IUtilityDrawsProvider
    {
        UtilityType UtilityType { get; }
        int RespondentCount { get; }
        int DrawCount { get; }
        int UtilityCount { get; }

        Task<IEnumerable<string>> GetRespondentIdsAsync(CancellationToken cancellationToken);

        Task<UtilityRecord> GetDrawAsync(string id, int draw, CancellationToken cancellationToken);
    }
}
