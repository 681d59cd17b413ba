/*
 * Contract for loading a projection from a file path and saving one to a path.
 */
using ServiceApp.Models;

namespace ServiceApp.Services
{
    public interface IProjectionService
    {
        ServiceResult LoadProjection(string filePath);
        ServiceResult SaveProjection(string filePath, ProjectionModel projection);
    }
}
