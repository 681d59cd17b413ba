/*
 * Contract for writing a ReportModel out, with the outcome as a ServiceResult.
 */
using ServiceApp.Models;

namespace ServiceApp.Services
{
    public interface IReportService
    {
        ServiceResult SaveReport(ReportModel model);
    }
}
