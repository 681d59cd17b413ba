/*
 * Contract for NLog-based logging: setting up the logger and its level, deleting logs by a
 * retention period in days, and writing projection values under a section name.
 */
using ServiceApp.Models;
using NLog;

namespace ServiceApp.Services
{
    public interface ILogService
    {
        ServiceResult InitLogger(LogLevel logLevel);
        ServiceResult UpdateLogLevel(LogLevel logLevel);
        ServiceResult DeleteExpiredLogs(int retentionDays);
        void LogValues(ProjectionModel model, string section, bool isNew = false);
    }
}
