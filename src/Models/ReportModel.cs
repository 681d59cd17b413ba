/*
 * Pairs a target file path with the text to write there, as passed to IReportService.SaveReport.
 */
namespace ServiceApp.Models
{
    public class ReportModel
    {
        public string FilePath { get; set; }
        public string Data { get; set; }
    }
}
