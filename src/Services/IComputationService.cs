/*
 * Contract for adjusting a projection's values in place for truncation; it returns nothing.
 */
using ServiceApp.Models;

namespace ServiceApp.Services
{
    public interface IComputationService
    {
        void AdjustForTruncation(ProjectionModel projection);
    }
}
