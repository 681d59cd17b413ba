/*
 * Decodes a base64 report, optionally carrying a PDF data-URI prefix, writes it to the given path
 * and returns Success or Error; GenerateHTML loads a report template from disk.
 */
using Microsoft.Extensions.Logging;
using ServiceApp.Models;
using System;
using System.IO;
using System.Text;

namespace ServiceApp.Services
{
    public class ReportService : IReportService
    {
        private ILogger<ReportService> _logger { get; set; }

        public ReportService(ILogger<ReportService> logger)
        {
            _logger = logger;
        }

        public ServiceResult SaveReport(ReportModel model)
        {
            string data = model.Data;

            // Only this exact prefix is stripped; any other data-URI prefix reaches the decoder
            // and makes it throw.
            if (data.StartsWith("data:application/pdf;base64,"))
            {
                data = data.Remove(0, "data:application/pdf;base64,".Length);
            }

            try
            {
                Byte[] bytes = Convert.FromBase64String(data);
                File.WriteAllBytes(model.FilePath, bytes);
            }
            catch (Exception e)
            {
                // Decoding and file errors are logged and returned as Error rather than thrown to
                // the caller.
                _logger.LogError(e, "SaveReport(): Exception writing report file.");
                return new ServiceResult(Enums.Result.Error, null);
            }

            return new ServiceResult(Enums.Result.Success, null);
        }

        private string GenerateHTML(ProjectionModel model)
        {
            StringBuilder html = new StringBuilder();
            // The relative path resolves against the current directory, and the template text is
            // returned unchanged.
            html.Append(File.ReadAllText(@".\Reports\ProjectionReport.html"));

            return html.ToString();
        }
    }
}
