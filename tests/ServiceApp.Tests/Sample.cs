using Newtonsoft.Json.Linq;

namespace ServiceApp.Tests
{
    /// <summary>
    /// The sample projection: a brackish water fed to two stages of 8040-BW-400 elements, with a
    /// second pass of one stage that is off until EnablePass2 is set.
    /// </summary>
    internal static class Sample
    {
        private const string Json = @"{""Ions"":[{""Name"":""Calcium"",""Value"":60,""UnitType"":""ppm""},{""Name"":""Magnesium"",""Value"":20,""UnitType"":""ppm""},{""Name"":""Sodium"",""Value"":150,""UnitType"":""ppm""},{""Name"":""Potassium"",""Value"":5,""UnitType"":""ppm""},{""Name"":""Ammonium"",""Value"":0,""UnitType"":""ppm""},{""Name"":""Barium"",""Value"":0.05,""UnitType"":""ppm""},{""Name"":""Strontium"",""Value"":0.5,""UnitType"":""ppm""},{""Name"":""Carbonate"",""Value"":0,""UnitType"":""ppm""},{""Name"":""Bicarbonate"",""Value"":180,""UnitType"":""ppm""},{""Name"":""Sulfate"",""Value"":100,""UnitType"":""ppm""},{""Name"":""Chloride"",""Value"":250,""UnitType"":""ppm""},{""Name"":""Fluoride"",""Value"":0.5,""UnitType"":""ppm""},{""Name"":""Nitrate"",""Value"":10,""UnitType"":""ppm""},{""Name"":""Silica"",""Value"":15,""UnitType"":""ppm""}],
""Temperature"":25,""TemperatureUnit"":""C"",""pH"":7.5,""EnablePass2"":false,
""Pass"":[{""UnitType"":""imperial"",""Recovery"":75,""ProductFlow"":50,""ChemType"":""None"",""Age"":0,""FluxDecline"":0,""SaltPassageIncreaseFactor"":0,""RecircFlow"":0,""BlendFlow"":0,
""StageData"":[{""StageNumber"":1,""NumberPressureVessels"":4,""ElementsVessel"":6,""Model"":""8040-BW-400"",""PermeatePressure"":0,""BoostPressure"":0},{""StageNumber"":2,""NumberPressureVessels"":2,""ElementsVessel"":6,""Model"":""8040-BW-400"",""PermeatePressure"":0,""BoostPressure"":0}]},
{""UnitType"":""imperial"",""Recovery"":80,""ProductFlow"":40,""ChemType"":""None"",""Age"":0,""FluxDecline"":0,""SaltPassageIncreaseFactor"":0,""RecircFlow"":0,""BlendFlow"":0,
""StageData"":[{""StageNumber"":1,""NumberPressureVessels"":2,""ElementsVessel"":6,""Model"":""8040-BW-400"",""PermeatePressure"":0,""BoostPressure"":0}]}]}";

        public static JObject Projection() => JObject.Parse(Json);

        /// <summary>
        /// What the front end sends as a request's argument: the projection as a JSON string.
        /// </summary>
        public static string Arg(this JToken projection) => projection.ToString(Newtonsoft.Json.Formatting.None);
    }
}
