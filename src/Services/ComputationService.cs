using Microsoft.Extensions.Logging;
using ServiceApp.Models;

namespace ServiceApp.Services
{
    /// <summary>
    /// Registered as transient, so each resolution gets a new instance.
    /// </summary>
    public class ComputationService : IComputationService
    {
        private ILogger<ComputationService> _logger { get; set; }

        public ComputationService(ILogger<ComputationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The body is empty, so calling this leaves the projection unchanged.
        /// </summary>
        public void AdjustForTruncation(ProjectionModel projection)
        {
        }
    }
}
