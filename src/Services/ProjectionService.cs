using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;
using ServiceApp.Enums;
using ServiceApp.Models;
using System;
using System.IO;
using System.Reflection;

namespace ServiceApp.Services
{
    public class ProjectionService : IProjectionService
    {
        private IComputationService _compService { get; set; }
        private ILogger<ProjectionService> _logger { get; set; }

        public ProjectionService(IComputationService compService, ILogger<ProjectionService> logger)
        {
            _compService = compService;
            _logger = logger;
        }
        #region Public Methods

        /// <summary>
        /// Returns the parsed model as result data. Any read or parse failure is logged and
        /// returned as Error with no data.
        /// </summary>
        public ServiceResult LoadProjection(string filePath)
        {
            ProjectionModel projection = null;

            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                    projection = JsonConvert.DeserializeObject<ProjectionModel>(sr.ReadToEnd());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LoadProjection(): Exception while loading projection. Path=${0}", filePath);
                return new ServiceResult(Result.Error);
            }

            return new ServiceResult(Result.Success, projection);
        }

        public ServiceResult SaveProjection(string filePath, ProjectionModel projection)
        {
            try
            {
                // Writes the running assembly's four-part version into the caller's object before
                // serializing, so the file records which build saved it.
                projection.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Working on a JObject removes the computed parts from the output only; the
                // model itself keeps them. StringEnumConverter writes enum values by name rather
                // than as numbers.
                JObject proj = JObject.FromObject(projection, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } }));
                proj.Remove("Membrans");
                proj.Remove("VPPM");
                proj.Remove("VCacO3");
                proj.Remove("VMilli");

                // Expects Pass to hold at least two entries. If there are fewer, the index or
                // cast throws and the save returns Error before the file is opened.
                JArray pass = (JArray)proj["Pass"];
                ((JObject)pass[0]).Remove("CalcData");
                ((JObject)pass[1]).Remove("CalcData");

                string json = proj.ToString(Formatting.Indented);

                // Creates the file or overwrites an existing one, once the JSON is complete, so a
                // failure above leaves an existing file as it was.
                using (StreamWriter sw = new StreamWriter(filePath))
                {
                    sw.Write(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SaveProjection(): Exception while saving projection. Path=${0}", filePath);
                return new ServiceResult(Result.Error);
            }

            return new ServiceResult(Result.Success);
        }
        #endregion
    }
}
