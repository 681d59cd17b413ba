/*
 * Runs the design calculation end to end against the built program. The sample is sent once
 * through CalculateRawWater and then InitDesignCalculation, and each test edits a deep copy of
 * that prepared projection and sends it to CalcDesignCalculation in a fresh process. An answer's
 * Result of 0 means success; 2 means an error, with the message in Data. An exception thrown by a
 * handler reaches the test as a raw ERROR message instead of a RESPONSE.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace ServiceApp.Tests
{
    public class DesignCalculationTests
    {
        /// <summary>
        /// The sample as the front end holds it before a design calculation: what CalculateRawWater
        /// and then InitDesignCalculation answered.
        /// </summary>
        private static readonly Lazy<JObject> Prepared = new Lazy<JObject>(() =>
        {
            // The process lives only for these two requests. The Data answered by
            // CalculateRawWater becomes the argument of InitDesignCalculation.
            using (var app = new ServiceAppProcess())
            {
                var rawWater = app.Result("CalculateRawWater", Sample.Projection().Arg())["Data"];
                return (JObject)app.Result("InitDesignCalculation", rawWater.Arg())["Data"];
            }
        });

        /// <summary>
        /// Lazy runs the two preparing requests once for the whole class. Each caller gets a deep
        /// clone, so one test's edits never reach another test's projection.
        /// </summary>
        private static JObject Projection() => (JObject)Prepared.Value.DeepClone();

        private static JToken Calc(JObject projection)
        {
            // A new process for each calculation keeps the answer free of state left behind by
            // earlier requests.
            using (var app = new ServiceAppProcess())
            {
                return app.Result("CalcDesignCalculation", projection.Arg());
            }
        }

        private static JToken Calculated(JObject projection)
        {
            var result = Calc(projection);
            // Result 0 marks success; failing here stops the test before it reads Data.
            Assert.Equal(0, (int)result["Result"]);
            return result["Data"];
        }

        [Fact]
        public void InitDesignCalculation_CopiesTheFeedToBothPasses()
        {
            foreach (var pass in Projection()["Pass"])
            {
                // 25, C and 7.5 are the sample's Temperature, TemperatureUnit and pH, which both
                // passes must now carry.
                Assert.Equal(25.0, (double)pass["FeedTemp"]);
                Assert.Equal("C", (string)pass["FeedTempUnit"]);
                Assert.Equal(7.5, (double)pass["RawWaterpH"]);
            }
        }

        [Fact]
        public void CalcDesignCalculation_Sample_FillsTheStages()
        {
            var data = Calculated(Projection());

            var stages = data["Pass"][0]["StageData"];
            // 66.67 is ProductFlow 50 divided by Recovery 75 percent. The 16.67 left over leaves
            // the last stage as concentrate, and six ElementData entries per stage match
            // ElementsVessel 6.
            Assert.Equal(66.67, (double)stages[0]["FeedFlow"], 0.01);
            Assert.Equal(54.8, (double)stages[0]["FeedPressure"], 0.1);
            Assert.Equal(16.67, (double)stages[1]["ConcentratedFlow"], 0.01);
            Assert.All(stages, stage => Assert.Equal(6, stage["ElementData"].Count()));
            Assert.Contains("BasSO4 solubility exceeded", (string)data["Pass"][0]["Warnings"]);
            Assert.True((bool)data["bCalc"]);
        }

        [Fact]
        public void CalcDesignCalculation_Recirculation_AddsToTheFirstStageFeed()
        {
            var projection = Projection();
            // A recirculation of 10 raises the first stage feed from 66.67 to 76.67, while
            // Recovery stays at 75.
            projection["Pass"][0]["RecircFlow"] = 10;

            var data = Calculated(projection);

            Assert.Equal(76.67, (double)data["Pass"][0]["StageData"][0]["FeedFlow"], 0.01);
            Assert.Equal(75.0, (double)data["Pass"][0]["Recovery"]);
            Assert.Equal(10.0, (double)data["Pass"][0]["RecircFlow"]);
        }

        [Fact]
        public void CalcDesignCalculation_TwoPasses_GivesTheOverallRecoveryAndThePass2Product()
        {
            var projection = Projection();
            projection["EnablePass2"] = true;

            var data = Calculated(projection);

            Assert.Equal(70.59, (double)data["OverallSystemRecovery"], 0.01);
            var pass2 = data["Pass"][1];
            // The pass 2 product concentration is the sum of its ion_ppmp values, which must lie
            // within ten percent of the first stage's ProductSalinity.
            var productPpm = pass2["CalcData"]["ion_ppmp"].Sum(v => (double)v);
            var salinity = (double)pass2["StageData"][0]["ProductSalinity"];
            Assert.True(Math.Abs(productPpm - salinity) / salinity < 0.1, $"Pass 2 product {productPpm} ppm against a stage salinity of {salinity} ppm.");
            Assert.Equal(6, pass2["StageData"][0]["ElementData"].Count());
        }

        [Fact]
        public void CalcDesignCalculation_Metric_AnswersInBar()
        {
            var projection = Projection();
            projection["Pass"][0]["UnitType"] = "metric";
            projection["Pass"][1]["UnitType"] = "metric";
            // 11.36 stands for the sample's flow of 50 in metric units, so the expected 3.78 is
            // the imperial 54.8 converted from psi to bar.
            projection["Pass"][0]["ProductFlow"] = 11.36;

            var data = Calculated(projection);

            Assert.Equal(3.78, (double)data["Pass"][0]["StageData"][0]["FeedPressure"], 0.01);
        }

        [Theory]
        [InlineData(6.5, "None", "H2SO4", 9, 55.1)]
        [InlineData(6.5, "HCl", "HCl", 10, 108.0)]
        [InlineData(8.5, "None", "NaOH", 2, 31.1)]
        public void CalcDesignCalculation_AdjustedpH_DosesTheChemicalAndAddsItsIon(double adjustedpH, string chemType, string expectedChemType, int ion, double dosage)
        {
            // Ion indices follow Sample: 9 is Sulfate, 10 Chloride and 2 Sodium, the ion each
            // chemical adds. With ChemType None the expected chemical is H2SO4 to lower the pH to
            // 6.5 and NaOH to raise it to 8.5.
            var projection = Projection();
            projection["Pass"][0]["AdjustedpH"] = adjustedpH;
            projection["Pass"][0]["ChemType"] = chemType;

            var pass = Calculated(projection)["Pass"][0];

            Assert.Equal(expectedChemType, (string)pass["ChemType"]);
            Assert.Equal(dosage, (double)pass["ChemDosage"], 0.1);
            // The calculated feed ion must exceed the sample's value, which shows that the dose
            // was added to the water.
            Assert.True((double)pass["CalcData"]["t_ion_ppm"][ion] > (double)projection["Ions"][ion]["Value"]);
        }

        [Fact]
        public void CalcDesignCalculation_RecirculationWithAdjustedpH_DosesPass1sChemical()
        {
            var projection = Projection();
            projection["Pass"][0]["RecircFlow"] = 10;
            projection["Pass"][0]["AdjustedpH"] = 6.5;

            var pass = Calculated(projection)["Pass"][0];

            // With recirculation the dose still matches the 55.1 of H2SO4 found without it.
            Assert.Equal("H2SO4", (string)pass["ChemType"]);
            Assert.Equal(55.1, (double)pass["ChemDosage"], 0.1);
        }

        [Theory]
        [InlineData(0.01, 75, 0, "Program does not converge. FeedAv is too low.")]
        [InlineData(0.01, 75, 10, "Program does not converge. FeedAv is too low.")]
        [InlineData(400, 50, 0, "A stage value is negative. Program Does Not Converge.")]
        public void CalcDesignCalculation_UnworkableDesign_AnswersError(double productFlow, double recovery, double recircFlow, string message)
        {
            var projection = Projection();
            projection["Pass"][0]["ProductFlow"] = productFlow;
            projection["Pass"][0]["Recovery"] = recovery;
            projection["Pass"][0]["RecircFlow"] = recircFlow;

            var result = Calc(projection);

            // Result 2 marks the error, and Data carries the message text instead of a projection.
            Assert.Equal(2, (int)result["Result"]);
            Assert.Equal(message, (string)result["Data"]);
        }

        [Fact]
        public void CalcDesignCalculation_ModelNotInTheCatalogue_AnswersAnErrorAndTheProgramGoesOn()
        {
            var projection = Projection();
            projection["Pass"][0]["StageData"][0]["Model"] = "8040-XX-000";

            using (var app = new ServiceAppProcess())
            {
                // Send is used instead of Result, because this answer is an ERROR message and
                // Result would fail on it.
                var answer = app.Send("CalcDesignCalculation", projection.Arg());

                Assert.Equal("ERROR", (string)answer["type"]);
                // requestId is 1 because this is the first request sent to the new process.
                Assert.Equal("1", (string)answer["requestId"]);
                // error holds the serialized exception as a JSON string, whose Message names the
                // model missing from the catalogue.
                Assert.Contains("8040-XX-000", (string)JObject.Parse((string)answer["error"])["Message"]);
                // A Ping answered after the error shows that the program keeps listening.
                Assert.StartsWith("Hi Ana!", (string)app.Result("Ping", "Ana"));
            }
        }
    }
}
