/*
 * Contract exposing the current SettingsModel, with loading, saving and updating it from string
 * key-value pairs, each reporting a ServiceResult.
 */
using ServiceApp.Models;
using System.Collections.Generic;

namespace ServiceApp.Services
{
    public interface ISettingsService
    {
        SettingsModel Settings { get; set; }
        ServiceResult LoadSettings();
        ServiceResult SaveSettings();
        ServiceResult SetSetting(IDictionary<string, string> kvp);
    }
}
