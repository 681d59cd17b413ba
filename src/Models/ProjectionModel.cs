/*
 * Holds the whole state of one projection: the raw-water ion analysis and its totals, saturation
 * figures for four water streams, and two passes. Each pass holds stages, elements and a block of
 * working values. The constructor builds every nested object so none start null, and gives VPPM,
 * VCacO3 and VMilli fourteen zero slots: seven from a cation name list, then seven from an anion
 * name list. SetIonTypes uses the same fourteen names to mark each entry of Ions. Each
 * CalculatedData brings its own fourteen-entry ion table, which splits seven and seven in the same
 * way.
 */
using ServiceApp.Enums;
using System;
using System.Collections.Generic;

namespace ServiceApp.Models
{
    public class ProjectionModel
    {
        /// <summary>
        /// Every nested object and list is created here, so code can index into Pass, the four
        /// saturation blocks or the value lists at once, as long as nothing replaces them with
        /// null.
        /// </summary>
        public ProjectionModel()
        {
            // Pass always starts with exactly two entries, index 0 and 1. Each has its own
            // CalculatedData and an empty StageData list.
            Pass = new PassData[2] { new PassData(), new PassData() };

            // Four separate saturation blocks, so writing one stream's figures never touches
            // another's.
            RawWater = new WaterSaturationData();
            FeedWater = new WaterSaturationData();
            Pass1Conc = new WaterSaturationData();
            Pass2Conc = new WaterSaturationData();

            // A new model starts with zero saturation products and is marked neither balanced nor
            // modified.
            KspCaSO4 = 0;
            KspSrSO4 = 0;
            KspBaSO4 = 0;
            KspCaF2 = 0;
            WaterIsBalanced = false;
            IsModified = false;

            // Ions starts empty while the three value lists get fourteen slots each, so their
            // lengths differ until Ions is filled.
            Ions = new List<IonModel>();
            VPPM = new List<double>();
            VCacO3 = new List<double>();
            VMilli = new List<double>();

            // The names are never stored; only their count matters. Each one adds a zero to each
            // of the three lists, so this loop adds seven per list.
            foreach (var ion in new List<string>() { "Calcium", "Magnesium", "Sodium", "Potassium", "Ammonium", "Barium", "Strontium" })
            {
                VPPM.Add(0);
                VCacO3.Add(0);
                VMilli.Add(0);
            }

            // Seven more zeros per list take each one from seven to fourteen entries. That matches
            // the fourteen-slot ion arrays and ion table in CalculatedData.
            foreach (var ion in new List<string>() { "Carbonate", "Bicarbonate", "Sulfate", "Chloride", "Fluoride", "Nitrate", "Silica" })
            {
                VPPM.Add(0);
                VCacO3.Add(0);
                VMilli.Add(0);
            }
        }

        /// <summary>
        /// A plain stored string, unlike SettingsModel.AppVersion, which is read from the assembly
        /// on every access.
        /// </summary>
        public string AppVersion { get; set; }
        public DateTime CalcDate { get; set; }
        public bool WaterIsBalanced { get; set; }
        public bool IsModified { get; set; }
        public bool bCalc { get; set; }

        public List<IonModel> Ions;
        /// <summary>
        /// VPPM, VCacO3 and VMilli are parallel lists sized to fourteen zeros by the constructor.
        /// Being public fields, they can be replaced outright, which would lose that sizing.
        /// </summary>
        public List<double> VPPM;
        public List<double> VCacO3;
        public List<double> VMilli;

        public double Temperature { get; set; }
        public string TemperatureUnit { get; set; }
        public double pH { get; set; }
        public double Manganese { get; set; }
        public double Iron { get; set; }
        public double SaltDensityIndex { get; set; }
        public double Turbidity { get; set; }
        public double Conductivity { get; set; }
        public double Aluminum { get; set; }
        public double CarbonDioxide { get; set; }

        public double CationPpm { get; set; }
        public double CationCacO3 { get; set; }
        public double CatMeq { get; set; }

        public double AnionPpm { get; set; }
        public double AnionCacO3 { get; set; }
        public double AnMeq { get; set; }

        public double CationsTotal { get; set; }
        public double AnionsTotal { get; set; }

        public double KspCaSO4 { get; set; }
        public double KspSrSO4 { get; set; }
        public double KspBaSO4 { get; set; }
        public double KspCaF2 { get; set; }
        public double LSI { get; set; }
        public double SDSI { get; set; }
        public double TDS { get; set; }
        public double OsmoticPressure { get; set; }
        public double SilicaSat { get; set; }
        public double ionStrength { get; set; }

        public bool EnablePass2 { get; set; }
        public double OverallSystemRecovery { get; set; }

        public PassData[] Pass { get; set; }
        public WaterSaturationData RawWater { get; set; }
        public WaterSaturationData FeedWater { get; set; }
        public WaterSaturationData Pass1Conc { get; set; }
        public WaterSaturationData Pass2Conc { get; set; }

        /// <summary>
        /// Sets IonType on each entry of Ions by an exact, case-sensitive match of Name against the
        /// same seven cation and seven anion names the constructor lists. For example, "Sodium"
        /// becomes Cation and "Sulfate" becomes Anion.
        /// </summary>
        public void SetIonTypes()
        {
            foreach (var ionModel in Ions)
            {
                switch (ionModel.Name)
                {
                    case "Calcium":
                    case "Magnesium":
                    case "Sodium":
                    case "Potassium":
                    case "Ammonium":
                    case "Barium":
                    case "Strontium":
                        ionModel.IonType = IonType.Cation;
                        // continue moves to the next ion; no code follows the switch, so it has
                        // the same effect as break.
                        continue;
                    case "Carbonate":
                    case "Bicarbonate":
                    case "Sulfate":
                    case "Chloride":
                    case "Fluoride":
                    case "Nitrate":
                    case "Silica":
                        ionModel.IonType = IonType.Anion;
                        continue;
                    // Names outside both lists, including ones that differ only in letter case,
                    // keep whatever IonType they already had.
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Builds seven element specifications keyed by text such as 4040-BW, in the same
        /// dictionary type as SettingsModel.Elements. Dictionary.Add throws on a repeated key, so
        /// every key here must stay distinct.
        /// </summary>
        private Dictionary<string, ElementModel> GetElements()
        {
            var elements = new Dictionary<string, ElementModel>();

            var element = new ElementModel
            {
                Model = "BW",
                Diameter = 4,
                Length = 40,
                Reject = 99.5,
                Flow = 2400,
                pcoef = 0.12,
                pExp = 1.35,
                area = 85,
                leak = 0.001,
                Atc1 = 9.902317,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("4040-BW", element);

            // element is pointed at a new object before each Add, so every dictionary entry is its
            // own instance, and editing one does not change another.
            element = new ElementModel
            {
                Model = "LE",
                Diameter = 4,
                Length = 40,
                Reject = 99.3,
                Flow = 3350,
                pcoef = 0.12,
                pExp = 1.35,
                area = 85,
                leak = 0.001,
                Atc1 = 13.82198,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("4040-LE", element);

            element = new ElementModel
            {
                Model = "BW-3",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 9700,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 365,
                leak = 0.001,
                Atc1 = 9.320161,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("8040-BW-365", element);

            // Model BW-4 appears under two keys, with area 400 here and 440 next. The key suffix
            // repeats the area value, and that suffix is what keeps the two keys apart.
            element = new ElementModel
            {
                Model = "BW-4",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 10700,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 9.381414,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("8040-BW-400", element);

            element = new ElementModel
            {
                Model = "BW-4",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 11700,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 440,
                leak = 0.001,
                Atc1 = 9.32562,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("8040-BW-440", element);

            // LE-4 likewise appears twice, as 8040-LE-400 and 8040-LE-440, whose suffixes match
            // their area values.
            element = new ElementModel
            {
                Model = "LE-4",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.3,
                Flow = 16000,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 14.02828,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("8040-LE-400", element);

            element = new ElementModel
            {
                Model = "LE-4",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.3,
                Flow = 17539,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 440,
                leak = 0.001,
                Atc1 = 13.97966,
                PSTD = 198,
                TCor = 2700
            };
            elements.Add("8040-LE-440", element);

            // A fresh dictionary is built on every call, so changes a caller makes to it do not
            // carry over to the next call.
            return elements;
        }

        /// <summary>
        /// Inputs and results for one pass. The constructor creates CalcData and an empty StageData
        /// list, so neither starts null.
        /// </summary>
        public class PassData
        {
            public PassData()
            {
                CalcData = new CalculatedData();
                StageData = new List<StageData>();
            }
            public CalculatedData CalcData { get; set; }
            public string UnitType { get; set; }
            public string ProjectionBy { get; set; }
            public double Recovery { get; set; }
            public double FeedTemp { get; set; }
            public string FeedTempUnit { get; set; }
            public double RawWaterpH { get; set; }
            /// <summary>
            /// AdjustedpH is the only nullable number in the pass, so it can be left unset, while
            /// RawWaterpH defaults to 0.
            /// </summary>
            public double? AdjustedpH { get; set; }
            public double ProductFlow { get; set; }
            public string ChemType { get; set; }
            public int Age { get; set; }
            public double FluxDecline { get; set; }
            public double SaltPassageIncreaseFactor { get; set; }
            public double RecircFlow { get; set; }
            public double BlendFlow { get; set; }
            public double SystemFlux { get; set; }
            public double FeedCO2 { get; set; }
            public double ChemDosage { get; set; }
            public string Warnings { get; set; }
            public List<StageData> StageData { get; set; }
        }

        /// <summary>
        /// One stream's saturation figures. The model keeps four of these, as RawWater, FeedWater,
        /// Pass1Conc and Pass2Conc, with property names repeating the model's own top-level LSI,
        /// SDSI, Ksp, SilicaSat and OsmoticPressure values.
        /// </summary>
        public class WaterSaturationData
        {
            public double LSI { get; set; }
            public double SDSI { get; set; }

            public double KspCaSO4 { get; set; }
            public double KspSrSO4 { get; set; }
            public double KspBaSO4 { get; set; }
            public double KspCaF2 { get; set; }
            public double SilicaSat { get; set; }

            public double Fe { get; set; }
            public double Al { get; set; }

            public double OsmoticPressure { get; set; }
        }

        /// <summary>
        /// One stage of a pass, with its vessel layout, pressures, flows and per-element results.
        /// ElementData starts as an empty list.
        /// </summary>
        public class StageData
        {
            public StageData()
            {
                ElementData = new List<ElementData>();
            }

            public int StageNumber { get; set; }
            public int NumberPressureVessels { get; set; }
            public double BoostPressure { get; set; }
            public double PermeatePressure { get; set; }
            public int ElementsVessel { get; set; }

            public int ElementSize { get; set; }
            public string Model { get; set; }
            public double AverageFlux { get; set; }

            public double FeedPressure { get; set; }
            public double ConcentratedPressure { get; set; }

            public double FeedFlow { get; set; }
            public double ConcentratedFlow { get; set; }

            public double BetaLastElement { get; set; }
            public double ProductSalinity { get; set; }

            public List<ElementData> ElementData { get; set; }
        }

        /// <summary>
        /// Result values for a single element within a stage, identified by ElementNumber.
        /// </summary>
        public class ElementData
        {
            public int ElementNumber { get; set; }
            public double PermeateFlow { get; set; }
            public double TDS { get; set; }
            public double Beta { get; set; }
            public double Flux { get; set; }
            public double NDPressure { get; set; }
        }

        /// <summary>
        /// Working values for one pass, mostly fixed-size arrays allocated by their initializers.
        /// An index past an array's length throws IndexOutOfRangeException, so these lengths are
        /// limits that any code indexing them must respect.
        /// </summary>
        public class CalculatedData
        {
            #region First

            /// <summary>
            /// Tube, El_tu, Ppress, BoostPress and pExp all have four slots.
            /// </summary>
            public int[] Tube { get; set; } = new int[4];
            public int[] El_tu { get; set; } = new int[4];
            public double[] Ppress { get; set; } = new double[4];
            public double[] BoostPress { get; set; } = new double[4];
            public double[] pExp { get; set; } = new double[4];
            /// <summary>
            /// Five two-dimensional arrays, all 7 by 8, so an index pair valid for one is valid for
            /// all of them.
            /// </summary>
            public double[,] pnetiElem { get; set; } = new double[7, 8];
            public double[,] betaElem { get; set; } = new double[7, 8];
            public double[,] flowElem { get; set; } = new double[7, 8];
            public double[,] fluxElem { get; set; } = new double[7, 8];
            public double[,] tdsElem { get; set; } = new double[7, 8];

            #endregion

            #region Ion Values

            /// <summary>
            /// Each initializer calls GetIonData separately, so Ion_Data and Ion_Data_Perm are
            /// distinct lists of distinct objects. Each CalculatedData, and so each pass, also gets
            /// its own pair.
            /// </summary>
            public List<IonDataTypeModel> Ion_Data { get; set; } = GetIonData();
            public List<IonDataTypeModel> Ion_Data_Perm { get; set; } = GetIonData();

            /// <summary>
            /// These six arrays and Rej_Ions have fourteen slots, the same count as the ion table
            /// and the model's VPPM list.
            /// </summary>
            public double[] t_ion_ppm { get; set; } = new double[14];
            public double[] ion_ppm { get; set; } = new double[14];
            public double[] ion_ppmc { get; set; } = new double[14];
            public double[] ion_ppmp { get; set; } = new double[14];
            public double[] ion_ppmb { get; set; } = new double[14];
            public double[] ion_ppmf { get; set; } = new double[14];
            /// <summary>
            /// Arrays from here to rej are mostly seven slots long, matching the first dimension of
            /// the 7 by 8 arrays. The exceptions are Rej_Ions with 14, scp and scpk with 15,
            /// press_feed with 6 and flow_feed with 5.
            /// </summary>
            public double[] pnetn { get; set; } = new double[7];
            /// <summary>
            /// PANumd holds 19 strings that start as null, not empty.
            /// </summary>
            public string[] PANumd { get; set; } = new string[19];
            public double[] col { get; set; } = new double[7];
            public double[] Rej_Ions { get; set; } = new double[14];
            public double[] area { get; set; } = new double[7];
            public double[] leak { get; set; } = new double[7];

            public double[] pcoef { get; set; } = new double[7];
            public double[] atc { get; set; } = new double[7];
            public double[] afact { get; set; } = new double[7];
            public double[] prod_sn { get; set; } = new double[7];
            public double[] prod_snt { get; set; } = new double[7];
            public double[] beta { get; set; } = new double[7];

            public double[] scp { get; set; } = new double[15];
            public double[] press_feed { get; set; } = new double[6];
            public double[] flow_feed { get; set; } = new double[5];
            public double[] scpk { get; set; } = new double[15];
            public double[] b_salp { get; set; } = new double[7];
            public double[] b_prod { get; set; } = new double[7];
            public double[] rej { get; set; } = new double[7];

            #endregion

            #region Other

            public double Recirc { get; set; }
            public double fc022 { get; set; }
            public double Feed_Ret { get; set; }
            public double Con_Ret { get; set; }
            public double cph { get; set; }
            public double pph { get; set; }
            public double RecircFlow { get; set; }
            public double dos { get; set; }
            public double RetStatus { get; set; }
            public double cph2 { get; set; }
            public double pph2 { get; set; }

            public double age { get; set; }
            public double bfact { get; set; }
            public double ftemp { get; set; }
            public double TCor { get; set; }
            public double PProd { get; set; }
            public double sp_fact { get; set; }

            public double fee { get; set; }
            public double con { get; set; }
            public double fco3 { get; set; }
            public double fco2 { get; set; }
            public double fhco3 { get; set; }
            public double acids { get; set; }
            public double acidc { get; set; }
            public double caustic { get; set; }
            public double fcl { get; set; }
            public double fso4 { get; set; }
            public double fna { get; set; }
            public double prod_toti { get; set; }
            public double prod_totp { get; set; }

            public double deltapav { get; set; }
            public double osm_c { get; set; }
            public double feedav { get; set; }
            public double pnetn_av { get; set; }
            public double flow_ft { get; set; }
            public double rec_l { get; set; }
            public double rec_h { get; set; }
            public double rec_av { get; set; }
            public double pressf { get; set; }

            public double Rec { get; set; }
            public double p_salp { get; set; }
            public double p_prod { get; set; }
            public double flow_f { get; set; }
            public double flow_pt { get; set; }
            public double press_l { get; set; }
            public double press_h { get; set; }
            public double flow_b { get; set; }
            public double flow_bav { get; set; }
            public double deltap { get; set; }
            public double pneti { get; set; }

            public double prod { get; set; }
            public double feed { get; set; }
            public double sumfp { get; set; }
            public double fdecl { get; set; }
            public double avsp { get; set; }
            public double osma { get; set; }
            public double osmb { get; set; }
            public double tdsf { get; set; }

            public double avg_ppress { get; set; }
            public double ppress_sum { get; set; }
            public double ftemp2 { get; set; }
            public double pprod2 { get; set; }
            public double Blend { get; set; }
            public double recint { get; set; }
            public double start { get; set; }
            public double elapsed { get; set; }
            public double ph { get; set; }
            public double fph { get; set; }
            public double feedflow { get; set; }

            public int nbanks { get; set; }
            public double el_tot { get; set; }
            /// <summary>
            /// el_bank has seven entries, like the other arrays of seven.
            /// </summary>
            public int[] el_bank { get; set; } = new int[7];
            public string str { get; set; }
            public string ptr { get; set; }
            public string ptr2 { get; set; }
            public double tdsc { get; set; }
            public double TotalArea { get; set; }
            public int PnetiWarning { get; set; } = 0;
            public int BetaWarning { get; set; } = 0;
            public double dos_daily { get; set; }
            public double dos_monthly { get; set; }
            public double SystemFlux { get; set; }
            public double RecircFlowOriginal { get; set; }

            #endregion

            /// <summary>
            /// Returns fourteen newly created entries on every call, so callers never share
            /// objects. The third argument is positive in the first seven entries and negative in
            /// the last seven, the same seven-and-seven split as the constructor's cation and anion
            /// loops.
            /// </summary>
            private static List<IonDataTypeModel> GetIonData()
            {
                return new List<IonDataTypeModel>()
                {
                    new IonDataTypeModel(0.2, 0.2, 2, 40.1, 0.2, 0.087, 0.1, 0),
                    new IonDataTypeModel(0.2, 0.2, 2, 24.3, 0.2, 0.085, 0.1, 0),
                    new IonDataTypeModel(1, 1, 1, 23, 1, 0.87, 1, 0),
                    new IonDataTypeModel(1.3, 1.3, 1, 39, 1.3, 1.07, 1.3, 0),
                    new IonDataTypeModel(3, 1.5, 1, 18, 1.5, 1.4, 1.5, 0),
                    new IonDataTypeModel(0.1, 0.1, 2, 137.3, 0.1, 0.1, 0.02, 0),
                    new IonDataTypeModel(0.1, 0.1, 2, 87.6, 0.1, 0.08, 0.02, 0),
                    new IonDataTypeModel(0.1, 0.1, -2, 60, 0.1, 0.1, 0.1, 0),
                    new IonDataTypeModel(1, 1, -1, 61, 1, 1.15, 1, 0),
                    new IonDataTypeModel(0.1, 0.1, -2, 96, 0.1, 0.025, 0.02, 0),
                    new IonDataTypeModel(1, 1, -1, 35.45, 1, 1.17, 1, 0),
                    new IonDataTypeModel(0.5, 0.5, -1, 19, 0.5, 5, 0.6, 0),
                    new IonDataTypeModel(2, 2, -1, 62, 2, 2.39, 0.1, 0),
                    new IonDataTypeModel(2, 0.7, -1, 60.1, 1, 1.1, 1.5, 0)
                };
            }
        }
    }
}
