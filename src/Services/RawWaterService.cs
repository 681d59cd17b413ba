/*
 * Computes a raw-water analysis on a ProjectionModel in place. Ion concentrations entered as ppm,
 * ppm as CaCO3 or meq/L are converted to all three forms, summed into cation and anion totals and
 * TDS, then checked for charge balance. Only a balanced water goes on to ionic strength, osmotic
 * pressure, scaling saturations and the two calcium carbonate indices, each handed back through
 * setter delegates. Calculate and AutoBalance both convert the temperature to Celsius for the
 * math, restore the entered value before returning, and report Success even when the water stays
 * unbalanced.
 */
using Microsoft.Extensions.Logging;
using ServiceApp.Enums;
using ServiceApp.Models;
using System;
using System.Collections.Generic;

namespace ServiceApp.Services
{
    public class RawWaterService : IRawWaterService
    {
        private ILogger<RawWaterService> _logger { get; set; }
        private IComputationService _computationService { get; set; }
        /// <summary>
        /// Read by position in CalculateSummation and PpmPerUnit, and by ion name in
        /// ConvertIonsToPPM, so its order must match the ion list (0 calcium through 13 silica).
        /// </summary>
        private List<IonUnitConversionModel> _IonUnitConvFactors { get; set; }
        /// <summary>
        /// Read by position in CalculateOsmoIon and by name in CalculateSaturation, in the same ion
        /// order as the conversion factors.
        /// </summary>
        private List<MolecularWeightModel> _MolecularWeights;

        public RawWaterService(ILogger<RawWaterService> logger, IComputationService computationService)
        {
            _logger = logger;
            _computationService = computationService;

            // Both tables are built once per instance and not written again anywhere in this
            // class.
            _IonUnitConvFactors = SetIonUnitConversionFactors();
            _MolecularWeights = SetMolecularWeights();
        }

        public ServiceResult Calculate(ProjectionModel model)
        {
            _computationService.AdjustForTruncation(model);
            model.SetIonTypes();
            // Keeps the entered temperature so it can be put back on every return path; the steps
            // below expect Celsius.
            double temperature = model.Temperature;

            // Any unit other than "C" is treated as Fahrenheit, e.g. 77 becomes (77 − 32) / 1.8 =
            // 25.
            model.Temperature = (model.TemperatureUnit == "C" ? model.Temperature : ((model.Temperature - 32) / 1.8));

            // Replaces the ion list with new entries all marked "ppm", so CalculateSummation takes
            // its ppm branch for every ion.
            model.Ions = ConvertIonsToPPM(model.Ions);
            // Must run before the summation, since it overwrites the carbonate value (index 7)
            // from bicarbonate and pH.
            CalculateCO2CO3(model);
            CalculateSummation(model);

            model.WaterIsBalanced = CalculateBalance(model);

            // An unbalanced water still returns Success, with the saturation results left as they
            // were.
            if (!model.WaterIsBalanced)
            {
                model.Temperature = temperature;
                return new ServiceResult(Result.Success, model);
            }

            // Ionic strength is written back first because the next call reads model.ionStrength.
            CalculateOsmoIon(model.TDS, model.VPPM.ToArray(),
                (double val) => { model.ionStrength = val; },
                model.Temperature, (double val) => { model.OsmoticPressure = val; });

            CalculateSaturation(model.Temperature,
                model.pH, model.TDS, model.VPPM.ToArray(), model.ionStrength,
                (double val) => { model.KspBaSO4 = val; },
                (double val) => { model.KspCaSO4 = val; },
                (double val) => { model.KspCaF2 = val; },
                (double val) => { model.KspSrSO4 = val; },
                (double val) => { model.SilicaSat = val; },
                (double val) => { model.LSI = val; },
                (double val) => { model.SDSI = val; });

            model.Temperature = temperature;

            return new ServiceResult(Result.Success, model);
        }

        /// <summary>
        /// Unlike Calculate, leaves the ions in their entered units and closes the cation/anion gap
        /// by raising chloride or sodium before running the same checks and saturation steps.
        /// </summary>
        public ServiceResult AutoBalance(ProjectionModel model)
        {
            _computationService.AdjustForTruncation(model);
            model.SetIonTypes();
            double temperature = model.Temperature;

            model.Temperature = (model.TemperatureUnit == "C" ? model.Temperature : ((model.Temperature - 32) / 1.8));

            CalculateCO2CO3(model);
            CalculateSummation(model);

            var difference = Math.Abs(model.CatMeq - model.AnMeq);

            // Excess cations are offset with chloride, otherwise sodium (an equal gap adds 0).
            // 35.5 and 23 turn the meq/L gap into ppm, and PpmPerUnit turns that into the ion's
            // entered unit, e.g. a 1 meq/L excess with chloride in meq/L adds 35.5 / 35.45 ≈
            // 1.0014.
            if (model.CatMeq > model.AnMeq)
            {
                model.Ions[10].Value += 35.5 * difference / PpmPerUnit(model.Ions[10], 10);
            }
            else
            {
                model.Ions[2].Value += 23 * difference / PpmPerUnit(model.Ions[2], 2);
            }

            // Re-sums so the balance check sees the added ion.
            CalculateSummation(model);

            model.WaterIsBalanced = CalculateBalance(model);

            if (!model.WaterIsBalanced)
            {
                model.Temperature = temperature;
                return new ServiceResult(Result.Success, model);
            }

            CalculateOsmoIon(model.TDS, model.VPPM.ToArray(),
                (double val) => { model.ionStrength = val; },
                model.Temperature, (double val) => { model.OsmoticPressure = val; });

            CalculateSaturation(model.Temperature,
                model.pH, model.TDS, model.VPPM.ToArray(), model.ionStrength,
                (double val) => { model.KspBaSO4 = val; },
                (double val) => { model.KspCaSO4 = val; },
                (double val) => { model.KspCaF2 = val; },
                (double val) => { model.KspSrSO4 = val; },
                (double val) => { model.SilicaSat = val; },
                (double val) => { model.LSI = val; },
                (double val) => { model.SDSI = val; });

            // Marks the model as changed by balancing; AdjustForTruncation runs again on the
            // adjusted values after the temperature is restored.
            model.WaterIsBalanced = true;
            model.IsModified = true;
            model.Temperature = temperature;
            _computationService.AdjustForTruncation(model);

            return new ServiceResult(Result.Success, model);
        }

        /// <summary>
        /// vppm follows the ion order (0 calcium, 5 barium, 6 strontium, 7 carbonate, 8
        /// bicarbonate, 9 sulfate, 11 fluoride, 13 silica) and needs at least 14 entries; every
        /// result leaves through its delegate.
        /// </summary>
        public void CalculateSaturation(double temp, double pH, double tds, double[] vppm, double dIon_str,
            Action<double> BariumSulfateSat,
            Action<double> CaSulfateSat,
            Action<double> CaFluorideSat,
            Action<double> StronSulfateSat,
            Action<double> SilicaSat,
            Action<double> dIndexl,
            Action<double> dIndexs)
        {
            // A temperature of exactly 0 is treated as 25 °C.
            if (temp == 0)
                temp = 25;

            double dBrut;

            // Calcium sulfate: the product of the two ppm values over the product of their
            // molecular weights, divided by a limit that grows with temperature and ionic
            // strength. With zero ionic strength the divisor is 0, giving Infinity, or NaN when an
            // ion is also 0.
            dBrut = Math.Pow(10, -4) * vppm[0] * vppm[9] /
                ((_MolecularWeights.Find(mw => mw.Name.Equals("Calcium")).Weight *
                (_MolecularWeights.Find(mw => mw.Name.Equals("Sulfate")).Weight)) *
                (Math.Pow(temp / 25, 0.152) * 1.8 * Math.Pow(10, -3) *
                Math.Pow(dIon_str, 0.75)));

            // NaN, e.g. from 0 / 0, is reported as 0; Infinity passes through unchanged.
            if (Double.IsNaN(dBrut))
                CaSulfateSat(0);
            else
                CaSulfateSat(dBrut);

            // Barium and strontium sulfate follow the same form with their own exponents and
            // constants.
            dBrut = Math.Pow(10, -4) * vppm[5] * vppm[9] /
                ((_MolecularWeights.Find(mw => mw.Name.Equals("Barium")).Weight *
                (_MolecularWeights.Find(mw => mw.Name.Equals("Sulfate")).Weight)) *
                (Math.Pow(temp / 25, 0.625) * 6.955 * Math.Pow(10, -9) *
                Math.Pow(dIon_str, 0.79)));

            if (Double.IsNaN(dBrut))
                BariumSulfateSat(0);
            else
                BariumSulfateSat(dBrut);

            dBrut = Math.Pow(10, -4) * vppm[6] * vppm[9] /
                ((_MolecularWeights.Find(mw => mw.Name.Equals("Strontium")).Weight *
                (_MolecularWeights.Find(mw => mw.Name.Equals("Sulfate")).Weight)) *
                (Math.Pow(temp / 25, 0.147) * 1.325 * Math.Pow(10, -5) *
                Math.Pow(dIon_str, 0.76)));

            if (Double.IsNaN(dBrut))
                StronSulfateSat(0);
            else
                StronSulfateSat(dBrut);

            // Silica saturation in percent against a solubility from temperature and a cubic in
            // pH. At pH 7 the cubic is about 0.9588, so 12 ppm at 25 °C gives 100 × 12 / 125 /
            // 0.9588 ≈ 10.0.
            dBrut = 100 * vppm[13] / (75 + (2 * temp)) /
                (0.0479 * Math.Pow(pH, 3) - 0.8337 * Math.Pow(pH, 2) + 4.6244 * pH - 6.9904);

            if (Double.IsNaN(dBrut))
                SilicaSat(0);
            else
                SilicaSat(dBrut);

            // Calcium times fluoride squared, each converted to mol/L as ppm / (weight × 1000).
            dBrut = 100 * (vppm[0] / (_MolecularWeights.Find(mw => mw.Name.Equals("Calcium")).Weight *
                1000) * Math.Pow(vppm[11] / (_MolecularWeights.Find(mw => mw.Name.Equals("Fluoride")).Weight *
                1000), 2)) / (3 * (Math.Pow(10, -10) * Math.Pow(dIon_str, 0.4128)));

            if (Double.IsNaN(dBrut))
                CaFluorideSat(0);
            else
                CaFluorideSat(dBrut);

            // Without calcium, without any alkalinity or without a pH the logarithms below would
            // be infinite, so both indices are reported as 0 and the method stops.
            if (vppm[0] == 0 || ((vppm[8] == 0 && vppm[7] == 0) || pH == 0))
            {
                dIndexl(0);
                dIndexs(0);
                return;
            }
            else
            {
                double pCa, pAlk, TD, A, B, C, K2;

                // E.g. calcium 100 ppm gives pCa = 5 − log10(250) ≈ 2.602; bicarbonate 200 with no
                // carbonate gives pAlk = 4.7 − log10(164) ≈ 2.485; TDS 500 at 25 °C gives TD ≈
                // 0.2076 + 1.95 + 0.036 = 2.194, so at pH 7.5 the first index is about −1.78.
                pCa = 5 - Math.Log10(2.5 * vppm[0]);
                pAlk = 4.7 - Math.Log10(0.82 * vppm[8] + 1.667 * vppm[7]);
                TD = (Math.Log10(tds) / 13) + 1.95 + 0.012 * (48 - 1.8 * temp);

                A = 2.804 - 1.21 * Math.Pow(10, -3) * Math.Exp(5 * (1.4 - dIon_str));
                B = 3.308 - 7.16 * Math.Pow(10, -3) * Math.Exp(3.75 * (1.4 - dIon_str));
                C = 3.832 - 2.96 * Math.Pow(10, -2) * Math.Exp(2.5 * (1.4 - dIon_str));
                K2 = 0;

                // K2 is A at 50 °C and above, B at exactly 30 and C below 0. Otherwise it is
                // linear from C at 0 to B at 30, or from B at 30 to A at 50, so 40 °C gives the
                // midpoint of A and B.
                if (temp >= 50)
                    K2 = A;
                else if (temp == 30)
                    K2 = B;
                else if (temp < 0)
                    K2 = C;
                else if (temp < 30)
                    K2 = C - temp * (C - B) / 30;
                else if (temp > 30)
                    K2 = A + (B - A) / 20 * (50 - temp);

                // The two indices differ only in the last term: TD from TDS and temperature, or K2
                // from ionic strength and temperature.
                dIndexl(pH - pAlk - pCa - TD);
                dIndexs(pH - pAlk - pCa - K2);
            }
        }

        /// <summary>
        /// Sums molal concentrations (ppm / weight / 1000, corrected by the water fraction 1 −
        /// TDS/10^6). Ionic strength is half the sum of concentration × valency squared, and
        /// osmotic pressure is 1.12 × (T + 273) × total. E.g. 23 ppm sodium and 35.45 ppm chloride
        /// in near-pure water give 0.001 each, ionic strength 0.001, and 1.12 × 298 × 0.002 ≈ 0.667
        /// at 25 °C.
        /// </summary>
        public void CalculateOsmoIon(double tds, double[] vppm, Action<double> dIon_str, double temp, Action<double> OsmoticP)
        {
            var os = 0.0;
            var ion = 0.0;

            for (int i = 0; i < 14; i++)
            {
                var wm = Math.Pow(10, -3) * (vppm[i] / ((_MolecularWeights[i].Weight) * (1 - (tds / (Math.Pow(10, 6))))));

                os += wm;
                // Squaring makes the valency sign irrelevant, so anions and silica count by
                // magnitude.
                ion += wm * Math.Pow(_MolecularWeights[i].Valency, 2);
            }

            dIon_str(0.5 * ion);
            OsmoticP(1.12 * (temp + 273.0) * os);
        }

        /// <summary>
        /// Balanced when the sums are equal or differ by at most 10 % of the cation sum. 10 against
        /// 8.5 meq/L is 15 % and fails; no cations with some anions gives Infinity and fails; both
        /// 0 counts as balanced.
        /// </summary>
        private bool CalculateBalance(ProjectionModel model)
        {
            var balanced = true;
            var difference = Math.Abs(model.CatMeq - model.AnMeq);

            if (model.CatMeq != model.AnMeq && ((difference / model.CatMeq) > 0.1))
            {
                balanced = false;
            }

            return balanced;
        }

        /// <summary>
        /// Rebuilds the VPPM, VCacO3 and VMilli entries (which must already have 14 slots) and all
        /// totals from zero, so repeated calls give the same result.
        /// </summary>
        public void CalculateSummation(ProjectionModel model)
        {
            model.CationPpm = 0;
            model.CationCacO3 = 0;
            model.CatMeq = 0;
            model.AnionPpm = 0;
            model.AnionCacO3 = 0;
            model.AnMeq = 0;

            // Determine which unit was entered and convert to other forms.
            for (int i = 0; i <= 13; i++)
            {
                // E.g. 100 ppm calcium becomes 100 / 0.4 = 250 as CaCO3 and 100 / 20.04 ≈ 4.99
                // meq/L.
                if (model.Ions[i].UnitType == "ppm")
                {
                    model.VPPM[i] = model.Ions[i].Value;
                    model.VCacO3[i] = model.Ions[i].Value / _IonUnitConvFactors[i].CaCO3;
                    model.VMilli[i] = model.Ions[i].Value / _IonUnitConvFactors[i].meqL;
                }
                else if (model.Ions[i].UnitType == "CaCO3")
                {
                    model.VPPM[i] = model.Ions[i].Value * _IonUnitConvFactors[i].CaCO3;
                    model.VCacO3[i] = model.Ions[i].Value;
                    model.VMilli[i] = model.VPPM[i] / _IonUnitConvFactors[i].meqL;
                }
                else
                {
                    // Any unit other than ppm or CaCO3 is taken as meq/L.
                    model.VPPM[i] = model.Ions[i].Value * _IonUnitConvFactors[i].meqL;
                    model.VCacO3[i] = model.VPPM[i] / _IonUnitConvFactors[i].CaCO3;
                    model.VMilli[i] = model.Ions[i].Value;
                }
                
                // Each ion's Weight ends up holding its meq/L.
                model.Ions[i].Weight = model.VMilli[i];

                if (model.Ions[i].IonType == IonType.Cation)
                {
                    model.CationPpm += model.VPPM[i];
                    model.CationCacO3 += model.VCacO3[i];
                    model.CatMeq += model.VMilli[i];
                }
                else
                {
                    // Silica, the last index, is kept out of the anion sums but still added to TDS
                    // below.
                    if (i < 13) // exclude silica
                    {
                        model.AnionPpm += model.VPPM[i];
                        model.AnionCacO3 += model.VCacO3[i];
                        model.AnMeq += model.VMilli[i];
                    }
                }
            }

            model.TDS = model.CationPpm + model.AnionPpm + model.VPPM[13];
            model.CationsTotal = model.CatMeq;
            model.AnionsTotal = model.AnMeq;
        }

        /// <summary>
        /// The ppm in one unit of the ion's value as entered, as CalculateSummation reads it, so an
        /// amount in ppm can be added to the value.
        /// </summary>
        private double PpmPerUnit(IonModel ion, int i)
        {
            if (ion.UnitType == "ppm")
            {
                return 1.0;
            }

            return ion.UnitType == "CaCO3" ? _IonUnitConvFactors[i].CaCO3 : _IonUnitConvFactors[i].meqL;
        }

        /// <summary>
        /// Only bicarbonate and pH are read: the entered carbonate is dropped when dMAlk is reset
        /// to 0, and carbonate is rebuilt from the carbonate equilibrium.
        /// </summary>
        private void CalculateCO2CO3(ProjectionModel model)
        {
            double dMAlk = model.Ions[7].Value;
            double dPH = model.pH;
            double dHCO3 = model.Ions[8].Value;
            double dCO2 = 0;
            double dCO3_2 = 0;

            dMAlk = 0;
            dHCO3 = dHCO3 * 0.82;

            double K1_CO3 = 4.4 * Math.Pow(10, -7);
            double K2_CO3 = 4.69 * Math.Pow(10, -11);
            double dH = Math.Pow(10, dPH * -1);

            double dParam = dH / K1_CO3 + K2_CO3 / dH + 1;
            double dStot = 0;
            // With dMAlk at 0 the first branch is always taken, so dStot / dParam equals the
            // scaled bicarbonate / 50000.
            if (dPH < 8.3 || dMAlk < .1)
                dStot = dHCO3 / 50000 * dParam;
            else
                dStot = dHCO3 / 50000 + dMAlk / 100000;

            // Zero or negative bicarbonate leaves CO2 and carbonate at 0 instead of taking the
            // logarithm of a non-positive value.
            if (dStot > 0)
            {
                // The log form computes (dStot / dParam) × (H / K1) × 44000. For 100 ppm
                // bicarbonate at pH 7, 82 / 50000 = 0.00164 and H / K1 ≈ 0.2273, so CO2 ≈ 16.4;
                // carbonate comes to 0.00164 × 4.69e-4 × 100000 ≈ 0.077.
                dCO2 = Math.Pow(10, Math.Log10(dStot) - Math.Log10(dParam) + Math.Log10(dH / K1_CO3)) * 44000;
                dCO3_2 = Math.Pow(10, Math.Log10(dStot) - Math.Log10(dParam) + Math.Log10(K2_CO3 / dH)) * 100000;
            }
            else
            {
                dCO2 = 0;
                dCO3_2 = 0;
            }

            // With dMAlk at 0, carbonate becomes dCO3_2 / 1.667 only once that quotient exceeds 1.
            // In the example above (0.077 / 1.667 ≈ 0.046) it stays 0.
            if (dCO3_2 != 0 && Math.Abs(dMAlk - dCO3_2 / 1.667) > 1 && 2 * Math.Abs(dMAlk - dCO3_2 / 1.667) / (dMAlk + dCO3_2 / 1.667) > 0.05)
                dMAlk = dCO3_2 / 1.667;

            model.CarbonDioxide = dCO2;
            model.Ions[7].Value = dMAlk;
            // Undoes the 0.82 scaling, so bicarbonate is written back as it was read.
            model.Ions[8].Value = dHCO3 / 0.82;
        }

        /// <summary>
        /// Builds new ion objects and leaves the entered ones untouched. The factor is found by
        /// name, so every ion name must match a table entry; a unit other than CaCO3 or meq/L is
        /// copied as is.
        /// </summary>
        private List<IonModel> ConvertIonsToPPM(List<IonModel> ions)
        {
            var newIons = new List<IonModel>();
            foreach (var ion in ions)
            {
                IonModel newIon = new IonModel(ion.Name, ion.IonType, 0.0, "ppm");

                switch (ion.UnitType)
                {
                    case "CaCO3":
                        newIon.Value = ion.Value * _IonUnitConvFactors.Find(iucf => iucf.Name.Equals(ion.Name)).CaCO3;
                        break;
                    case "meq/L":
                        newIon.Value = ion.Value * _IonUnitConvFactors.Find(iucf => iucf.Name.Equals(ion.Name)).meqL;
                        break;
                    default:
                        newIon.Value = ion.Value;
                        break;
                }

                newIons.Add(newIon);
            }

            return newIons;
        }

        private List<MolecularWeightModel> SetMolecularWeights()
        {
            return new List<MolecularWeightModel>
            {
                new MolecularWeightModel { Name = "Calcium", Weight = 40.1, Valency = 2 },
                new MolecularWeightModel { Name = "Magnesium", Weight = 24.3, Valency = 2 },
                new MolecularWeightModel { Name = "Sodium", Weight = 23.0, Valency = 1 },
                new MolecularWeightModel { Name = "Potassium", Weight = 39, Valency = 1 },
                new MolecularWeightModel { Name = "Ammonium", Weight = 18, Valency = 1 },
                new MolecularWeightModel { Name = "Barium", Weight = 137.3, Valency = 2 },
                new MolecularWeightModel { Name = "Strontium", Weight = 87.6, Valency = 2 },
                new MolecularWeightModel { Name = "Carbonate", Weight = 60, Valency = -2 },
                new MolecularWeightModel { Name = "Bicarbonate", Weight = 61, Valency = -1 },
                new MolecularWeightModel { Name = "Sulfate", Weight = 96, Valency = -2 },
                new MolecularWeightModel { Name = "Chloride", Weight = 35.45, Valency = -1 },
                new MolecularWeightModel { Name = "Fluoride", Weight = 19, Valency = -1 },
                new MolecularWeightModel { Name = "Nitrate", Weight = 62.0, Valency = -1 },
                new MolecularWeightModel { Name = "Silica", Weight = 60.1, Valency = -1 }
            };
        }

        /// <summary>
        /// Both factors are ppm per one unit of that form, so values are multiplied by them to
        /// reach ppm and divided to leave it.
        /// </summary>
        private List<IonUnitConversionModel> SetIonUnitConversionFactors()
        {
            return new List<IonUnitConversionModel>
            {
                new IonUnitConversionModel { Name = "Calcium", meqL = 20.04, CaCO3 = 0.4 },
                new IonUnitConversionModel { Name = "Magnesium", meqL = 12.16, CaCO3 = 0.24 },
                new IonUnitConversionModel { Name = "Sodium", meqL = 22.99, CaCO3 = 0.46 },
                new IonUnitConversionModel { Name = "Potassium", meqL = 39.10, CaCO3 = 0.78 },
                new IonUnitConversionModel { Name = "Ammonium", meqL = 18.04, CaCO3 = 0.36 },
                new IonUnitConversionModel { Name = "Barium", meqL = 68.67, CaCO3 = 1.37 },
                new IonUnitConversionModel { Name = "Strontium", meqL = 43.81, CaCO3 = 0.88 },
                new IonUnitConversionModel { Name = "Carbonate", meqL = 30.0, CaCO3 = 0.6 },
                new IonUnitConversionModel { Name = "Bicarbonate", meqL = 61.01, CaCO3 = 1.22 },
                new IonUnitConversionModel { Name = "Sulfate", meqL = 48.03, CaCO3 = 0.96 },
                new IonUnitConversionModel { Name = "Chloride", meqL = 35.45, CaCO3 = 0.71 },
                new IonUnitConversionModel { Name = "Fluoride", meqL = 19.0, CaCO3 = 0.38 },
                new IonUnitConversionModel { Name = "Nitrate", meqL = 62.0, CaCO3 = 1.24 },
                new IonUnitConversionModel { Name = "Silica", meqL = 60.08, CaCO3 = 1.20 }
            };
        }
    }
}
