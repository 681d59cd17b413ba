/*
 * Checks the raw water requests, each in a new process. CalculateRawWater converts ions and
 * temperature, totals the dissolved solids and judges the charge balance. AutoBalanceRawWater
 * raises one ion until cation and anion milliequivalents agree within 0.01. Tests edit the
 * sample's Ions by index, where 0 is Calcium, 2 Sodium, 3 Potassium, 9 Sulfate and 10 Chloride.
 */
using Newtonsoft.Json.Linq;
using System;
using Xunit;

namespace ServiceApp.Tests
{
    public class RawWaterTests
    {
        private static JToken Calculate(string type, JObject projection)
        {
            using (var app = new ServiceAppProcess())
            {
                // Result 0 is asserted before Data is handed back, so every test here expects
                // success.
                var result = app.Result(type, projection.Arg());
                Assert.Equal(0, (int)result["Result"]);
                return result["Data"];
            }
        }

        [Fact]
        public void CalculateRawWater_Sample_IsBalancedWithItsIndices()
        {
            var data = Calculate("CalculateRawWater", Sample.Projection());

            // 791.05 is the sum of the sample's fourteen ion values in ppm.
            Assert.Equal(791.05, (double)data["TDS"], 2);
            Assert.True((bool)data["WaterIsBalanced"]);
            Assert.Equal(-0.064, (double)data["LSI"], 0.001);
            Assert.Equal(6.83, (double)data["OsmoticPressure"], 0.01);
        }

        [Fact]
        public void CalculateRawWater_ChargeOffByMoreThanTenPercent_IsNotBalanced()
        {
            var projection = Sample.Projection();
            // Chloride at 600 instead of 250 puts the charge off by more than ten percent, and the
            // osmotic pressure is then answered as 0.
            projection["Ions"][10]["Value"] = 600;

            var data = Calculate("CalculateRawWater", projection);

            Assert.False((bool)data["WaterIsBalanced"]);
            Assert.Equal(0.0, (double)data["OsmoticPressure"]);
        }

        /// <summary>
        /// Values are cut to seven significant digits. 5.123456789 rounds to 5.123457, while
        /// 0.00001234567 already has seven and stays unchanged.
        /// </summary>
        [Theory]
        [InlineData(5.123456789, 5.123457)]
        [InlineData(0.00001234567, 0.00001234567)]
        public void CalculateRawWater_CutsIonValuesToSevenDigits(double value, double expected)
        {
            var projection = Sample.Projection();
            projection["Ions"][3]["Value"] = value;

            var data = Calculate("CalculateRawWater", projection);

            Assert.Equal(expected, (double)data["Ions"][3]["Value"]);
        }

        [Fact]
        public void CalculateRawWater_OtherUnits_AreConvertedToPpmAndCelsius()
        {
            var projection = Sample.Projection();
            // Dividing by each unit's factor describes the same water: 60 ppm calcium is 60/20.04
            // meq/L, 100 ppm sulfate is 100/0.96 as CaCO3, and 77 F is 25 C. TDS and osmotic
            // pressure must therefore match the sample.
            projection["Ions"][0]["Value"] = 60 / 20.04;
            projection["Ions"][0]["UnitType"] = "meq/L";
            projection["Ions"][9]["Value"] = 100 / 0.96;
            projection["Ions"][9]["UnitType"] = "CaCO3";
            projection["Temperature"] = 77;
            projection["TemperatureUnit"] = "F";

            var data = Calculate("CalculateRawWater", projection);

            Assert.Equal(60.0, (double)data["Ions"][0]["Value"], 0.001);
            Assert.Equal("ppm", (string)data["Ions"][9]["UnitType"]);
            Assert.Equal(791.05, (double)data["TDS"], 0.01);
            Assert.Equal(6.83, (double)data["OsmoticPressure"], 0.01);
            // The temperature is answered as it was entered, in Fahrenheit, even though the ions
            // come back in ppm.
            Assert.Equal(77.0, (double)data["Temperature"]);
        }

        [Fact]
        public void AutoBalanceRawWater_Sample_RaisesSodium()
        {
            var data = Calculate("AutoBalanceRawWater", Sample.Projection());

            // In the sample the anions exceed the cations, so sodium rises from 150 to 172.2828
            // ppm.
            Assert.Equal(172.2828, (double)data["Ions"][2]["Value"]);
            Assert.True(Math.Abs((double)data["CatMeq"] - (double)data["AnMeq"]) < 0.01);
            Assert.True((bool)data["WaterIsBalanced"]);
            Assert.True((bool)data["IsModified"]);
        }

        [Fact]
        public void AutoBalanceRawWater_CationExcess_RaisesChloride()
        {
            var projection = Sample.Projection();
            // Sodium at 300 makes the cations exceed the anions, so chloride is raised above 250
            // while sodium stays unchanged.
            projection["Ions"][2]["Value"] = 300;

            var data = Calculate("AutoBalanceRawWater", projection);

            Assert.Equal(300.0, (double)data["Ions"][2]["Value"]);
            Assert.True((double)data["Ions"][10]["Value"] > 250.0);
            Assert.True(Math.Abs((double)data["CatMeq"] - (double)data["AnMeq"]) < 0.01);
        }

        [Fact]
        public void AutoBalanceRawWater_IonsInOtherUnits_AreCountedAndRaisedInThoseUnits()
        {
            var projection = Sample.Projection();
            projection["Ions"][0]["Value"] = 60 / 0.4;
            projection["Ions"][0]["UnitType"] = "CaCO3";
            projection["Ions"][2]["Value"] = 150 / 22.99;
            projection["Ions"][2]["UnitType"] = "meq/L";

            var data = Calculate("AutoBalanceRawWater", projection);

            // Sodium entered in meq/L is answered in meq/L, as the same 172.2828 ppm divided by
            // 22.99. Calcium entered as CaCO3 counts the same as 60 ppm.
            Assert.Equal(172.2828 / 22.99, (double)data["Ions"][2]["Value"], 0.0001);
            Assert.Equal(12.2726, (double)data["CatMeq"], 0.0001);
            Assert.Equal(614.876, (double)data["CationCacO3"], 0.001);
        }

        [Fact]
        public void AutoBalanceRawWater_ChlorideAsCaCO3_IsRaisedAsCaCO3()
        {
            var projection = Sample.Projection();
            projection["Ions"][2]["Value"] = 300;
            projection["Ions"][10]["Value"] = 250 / 0.71;
            projection["Ions"][10]["UnitType"] = "CaCO3";

            var data = Calculate("AutoBalanceRawWater", projection);

            // Chloride given as CaCO3 is raised to 447.2294 ppm and answered as that value divided
            // by 0.71.
            Assert.Equal(447.2294 / 0.71, (double)data["Ions"][10]["Value"], 0.001);
            Assert.True(Math.Abs((double)data["CatMeq"] - (double)data["AnMeq"]) < 0.01);
        }
    }
}
