/*
 * Rewrites every ion value of a projection in place through the Adjust4Truncate extension and
 * returns nothing; the logger is supplied by dependency injection.
 */
using Microsoft.Extensions.Logging;
using ServiceApp.Extensions;
using ServiceApp.Models;

namespace ServiceApp.Services
{
    public class ComputationService : IComputationService
    {
        private ILogger<ComputationService> _logger { get; set; }

        public ComputationService(ILogger<ComputationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Cuts each ion's Value to 7 significant digits with Adjust4Truncate.
        /// </summary>
        public void AdjustForTruncation(ProjectionModel projection)
        {
            // Values are replaced on the model passed in, so the caller sees them in its own
            // projection; an empty Ions list changes nothing.
            foreach (var ion in projection.Ions)
            {
                ion.Value = ion.Value.Adjust4Truncate();
            }
        }
    }
}
