/*
 * Contract with Init and Calc on a projection, each reporting its outcome as a ServiceResult.
 */
using ServiceApp.Models;

namespace ServiceApp.Services
{
    public interface IDesignCalculationService
    {
        ServiceResult Init(ProjectionModel model);
        ServiceResult Calc(ProjectionModel model);
    }
}
