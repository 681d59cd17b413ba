/*
 * Computes a one- or two-pass membrane system projection on a ProjectionModel: feed chemistry
 * after pH adjustment, stage and element pressures, flows, fluxes and permeate and concentrate ion
 * levels, then scaling indices, antiscalant dose text and warnings. Calc is the entry point and
 * picks one of three paths: a plain single pass, a recirculation run, or a two-pass matching loop.
 * Each path repeats Initialize (reset, stage setup, ions and pH, unit conversion, membrane
 * constants, pressure bracket) followed by Calc1Pass. Calc1Pass runs Iterate, a bisection on feed
 * pressure that walks every element through Iterate_While and rebalances cation and anion
 * equivalents with Con_bal; Prepare_Passes then writes stage results and Prod_Conc_ph2 estimates
 * product and concentrate pH. All working state lives in model.Pass[n].CalcData and is shared by
 * these methods, so the order of calls inside Initialize and between passes matters.
 */
using Microsoft.Extensions.Logging;
using ServiceApp.Enums;
using ServiceApp.Models;
using System;
using System.Collections.Generic;

namespace ServiceApp.Services
{
	public class DesignCalculationService : IDesignCalculationService
    {
	    #region Constants

	    private const Int32 _iArray = 7;

	    /// <summary>
	    /// Results are computed in the units named on the left of each factor and multiplied by
	    /// these factors when UnitType is not "imperial" (Iterate, Prepare_Passes). InitData goes
	    /// the other way and divides entered pressures by _PSItoBAR.
	    /// </summary>
	    private const Double _PSItoBAR = 0.068947;
	    private const Double _GPMtoM3 = 0.2271;
	    private const Double _GFDtoLMH = 1.698;

	    private const Int32 _SB_Type = 1;
	    private const Int32 _A153_TS80_Type = 2;
	    private const Int32 _A152_ACM1_Type = 3;
	    private const Int32 _Other_Type = 4;

	    private const Int32 _TS_40 = 5;
	    private const Int32 _UF_MF = 6;

	    /// <summary>
	    /// Exponent factors for the beta value in Iterate_While: _bexp60 when the element Model
	    /// string has '6' as its second character, _bexp40 otherwise. Example: a permeate to
	    /// average concentrate flow ratio of 0.2 gives exp(0.9 * 0.2) ≈ 1.197 with _bexp40.
	    /// </summary>
	    private const Double _bexp40 = 0.9;
	    private const Double _bexp60 = 0.56;

	    #endregion

	    #region Properties

	    /// <summary>
	    /// Provides the osmotic pressure and saturation calculations that Calc runs on the raw,
	    /// feed and concentrate streams.
	    /// </summary>
	    private IRawWaterService _rawWaterService { get; set; }
	    private IProjectionService _projectionService { get; set; }
	    private Microsoft.Extensions.Logging.ILogger<DesignCalculationService> _logger { get; set; }
	    private ILogService _logService { get; set; }
	    private ISettingsService _settingsService { get; set; }

	    /// <summary>
	    /// Element catalogue keyed by the stage Model string, assigned at the start of each Calc.
	    /// Every element lookup goes through it, so a stage model absent from the dictionary throws
	    /// KeyNotFoundException.
	    /// </summary>
	    private Dictionary<String, ElementModel> _elements;

	    #endregion

	    /// <summary>
	    /// All five dependencies are stored as given. The constructor reads
	    /// Settings.IterationTimeoutSeconds immediately, so _settingsService and its Settings must
	    /// already be usable at construction.
	    /// </summary>
	    public DesignCalculationService(
		    IRawWaterService rawWaterService,
		    IProjectionService projectionService,
		    ILogger<DesignCalculationService> logger,
		    ILogService logService,
		    ISettingsService settingsService)
	    {
		    _rawWaterService = rawWaterService;
		    _projectionService = projectionService;
		    _logger = logger;
		    _logService = logService;
		    _settingsService = settingsService;
		    _logger.LogInformation($"IterationsTimeoutSeconds: {_settingsService.Settings.IterationTimeoutSeconds}");
	    }

	    /// <summary>
	    /// Copies the model-level temperature, its unit and the pH into both passes. Calc, TempConv
	    /// and InitIons read the Pass[0] copies, so this has to run whenever those model values
	    /// change. It indexes Pass[1], so the model needs two passes even for single-pass work.
	    /// </summary>
	    public ServiceResult Init(ProjectionModel model)
	    {
		    model.Pass[0].FeedTemp = model.Temperature;

		    model.Pass[0].FeedTempUnit = model.TemperatureUnit;

		    model.Pass[0].RawWaterpH = model.pH;

		    model.Pass[1].FeedTemp = model.Temperature;

		    model.Pass[1].FeedTempUnit = model.TemperatureUnit;

		    model.Pass[1].RawWaterpH = model.pH;

		    return new ServiceResult(Result.Success, model);
	    }

		public ServiceResult Calc(ProjectionModel model)
		{
			_logService.LogValues(model, "Entering Calc");

			// Re-read from settings on every call, so a changed element catalogue takes effect on
			// the next calculation.
			_elements = _settingsService.Settings.Elements;

			// EnablePass2 selects Calc2Pass, which sets Pass[0].RecircFlow itself. Otherwise a
			// nonzero Pass[0].RecircFlow chooses the recirculation path. Any non-success result is
			// returned at once and leaves the model partly computed.
			if (model.EnablePass2)
			{
				var result = Calc2Pass(model);

				if (result.Result != Result.Success)
				{
					return result;
				}
			}
			else
			{
				//Direct from RO feed to make a single pass projection without recirc.
				if (model.Pass[0].RecircFlow == 0.0)
				{
					// Flag 0 loads the feed ions from model.Ions into pass 0 and applies its pH
					// adjustment. Initialize must succeed before Calc1Pass, because it fills the
					// pressure bracket and the membrane constants that Iterate bisects over.
					var result = Initialize(model, 0, 0);
					if (result.Result != Result.Success)
					{
						return result;
					}

					result = Calc1Pass(model, 0);

					if (result.Result != Result.Success)
					{
						return result;
					}
				}
				else
				{
					//Recirculation loop present
					var result = CalcWithRecirc(model);

					if (result.Result != Result.Success)
					{
						return result;
					}
				}

				model.Pass[0].CalcData.RecircFlowOriginal = 0.0;
			}

			//These steps do not require a recirculation loop.
			model.bCalc = true;
			model.CalcDate = DateTime.Now;

			// Only enabled passes are copied into ElementData. The scaling and dosage steps below
			// still read Pass[1] in both cases.
			int iNumPass = model.EnablePass2 ? 2 : 1;

			for (int passNumber = 0; passNumber < iNumPass; passNumber++)
			{
				for (int stageCounter = 0; stageCounter < model.Pass[passNumber].StageData.Count; stageCounter++)
				{
					// Elements are numbered from 1. The per-element CalcData arrays are indexed
					// [stage, element] with that same 1-based number, as Iterate writes them. New
					// ElementData entries are appended to the stage list, which is not cleared
					// here.
					for (int vesselNumber = 1; vesselNumber <= model.Pass[passNumber].StageData[stageCounter].ElementsVessel; vesselNumber++)
					{
						ProjectionModel.ElementData element = new ProjectionModel.ElementData();

						element.ElementNumber = vesselNumber;
						// flowElem, fluxElem and pnetiElem were already converted in Iterate when
						// UnitType is not imperial. tdsElem is a sum of ppm values and betaElem a
						// ratio, so neither is converted.
						element.PermeateFlow = model.Pass[passNumber].CalcData.flowElem[stageCounter, vesselNumber];
						element.TDS = model.Pass[passNumber].CalcData.tdsElem[stageCounter, vesselNumber];
						element.Beta = model.Pass[passNumber].CalcData.betaElem[stageCounter, vesselNumber];
						element.Flux = model.Pass[passNumber].CalcData.fluxElem[stageCounter, vesselNumber];
						element.NDPressure = model.Pass[passNumber].CalcData.pnetiElem[stageCounter, vesselNumber];

						model.Pass[passNumber].StageData[stageCounter].ElementData.Add(element);
					}
				}
			}
			
			// Same Fahrenheit-to-Celsius rule as TempConv: any unit other than "C" counts as
			// Fahrenheit. Example: 77 gives (77 - 32) / 1.8 = 25.
			Double TConFw = model.Pass[0].FeedTempUnit == "C" ? model.Pass[0].FeedTemp : ((model.Pass[0].FeedTemp - 32.0) / 1.8);

			Double rawTds = 0.0;
			Double feedTds = 0.0;
			Double pass1ConcTds = 0.0;
			Double pass2ConcTds = 0.0;

			// The four TDS values are plain sums over the 14 ion slots: raw water (ion_ppm),
			// pH-adjusted feed (t_ion_ppm), and each pass's final concentrate (ion_ppmc). Pass[1]
			// is summed even when only one pass ran, so that total reflects whatever
			// Pass[1].CalcData holds.
			for (int i = 0; i < 14; i++)
			{
				rawTds += model.Pass[0].CalcData.ion_ppm[i];
				feedTds += model.Pass[0].CalcData.t_ion_ppm[i];
				pass1ConcTds += model.Pass[0].CalcData.ion_ppmc[i];
				pass2ConcTds += model.Pass[1].CalcData.ion_ppmc[i];
			}

			// Each CalculateOsmoIon call writes model.ionStrength through its callback, and the
			// CalculateSaturation call right after it reads that value. Each pair must therefore
			// stay together in this order; otherwise a stream would be scored with another
			// stream's ionic strength.
			_rawWaterService.CalculateOsmoIon(
				rawTds,
				model.Pass[0].CalcData.ion_ppm,
				val =>
				{
					model.ionStrength = val;
				},
				TConFw,
				val =>
				{
					model.RawWater.OsmoticPressure = val;
				}
			);

			// Raw water is scored at model.pH. The two concentrates further down use each pass's
			// computed cph instead.
			_rawWaterService.CalculateSaturation(TConFw,
				model.pH,
				rawTds,
				model.Pass[0].CalcData.ion_ppm,
				model.ionStrength,
				val =>
				{
					model.RawWater.KspBaSO4 = val;
				},
				val =>
				{
					model.RawWater.KspCaSO4 = val;
				},
				val =>
				{
					model.RawWater.KspCaF2 = val;
				},
				val =>
				{
					model.RawWater.KspSrSO4 = val;
				},
				val =>
				{
					model.RawWater.SilicaSat = val;
				},
				val =>
				{
					model.RawWater.LSI = val;
				},
				val =>
				{
					model.RawWater.SDSI = val;
				}
			);

			// Feed-water indices use t_ion_ppm, the ions after acid or caustic addition in
			// InitIons, but the same model.pH as the raw water.
			_rawWaterService.CalculateOsmoIon(
				feedTds,
				model.Pass[0].CalcData.t_ion_ppm,
				val =>
				{
					model.ionStrength = val;
				},
				TConFw,
				val =>
				{
					model.FeedWater.OsmoticPressure = val;
				}
			);

			_rawWaterService.CalculateSaturation(TConFw,
				model.pH,
				feedTds,
				model.Pass[0].CalcData.t_ion_ppm,
				model.ionStrength,
				val =>
				{
					model.FeedWater.KspBaSO4 = val;
				},
				val =>
				{
					model.FeedWater.KspCaSO4 = val;
				},
				val =>
				{
					model.FeedWater.KspCaF2 = val;
				},
				val =>
				{
					model.FeedWater.KspSrSO4 = val;
				},
				val =>
				{
					model.FeedWater.SilicaSat = val;
				},
				val =>
				{
					model.FeedWater.LSI = val;
				},
				val =>
				{
					model.FeedWater.SDSI = val;
				}
			);

			_rawWaterService.CalculateOsmoIon(
				pass1ConcTds,
				model.Pass[0].CalcData.ion_ppmc,
				val =>
				{
					model.ionStrength = val;
				},
				TConFw,
				val =>
				{
					model.Pass1Conc.OsmoticPressure = val;
				}
			);

			// cph is the concentrate pH copied from cph2 at the end of Calc1Pass. It equals fph
			// when Prod_Conc_ph2 could not compute a value.
			_rawWaterService.CalculateSaturation(TConFw,
				model.Pass[0].CalcData.cph,
				pass1ConcTds,
				model.Pass[0].CalcData.ion_ppmc,
				model.ionStrength,
				val =>
				{
					model.Pass1Conc.KspBaSO4 = val;
				},
				val =>
				{
					model.Pass1Conc.KspCaSO4 = val;
				},
				val =>
				{
					model.Pass1Conc.KspCaF2 = val;
				},
				val =>
				{
					model.Pass1Conc.KspSrSO4 = val;
				},
				val =>
				{
					model.Pass1Conc.SilicaSat = val;
				},
				val =>
				{
					model.Pass1Conc.LSI = val;
				},
				val =>
				{
					model.Pass1Conc.SDSI = val;
				}
			);

			_rawWaterService.CalculateOsmoIon(
				pass2ConcTds,
				model.Pass[1].CalcData.ion_ppmc,
				val =>
				{
					model.ionStrength = val;
				},
				TConFw,
				val =>
				{
					model.Pass2Conc.OsmoticPressure = val;
				}
			);

			_rawWaterService.CalculateSaturation(TConFw,
				model.Pass[1].CalcData.cph,
				pass2ConcTds,
				model.Pass[1].CalcData.ion_ppmc,
				model.ionStrength,
				val =>
				{
					model.Pass2Conc.KspBaSO4 = val;
				},
				val =>
				{
					model.Pass2Conc.KspCaSO4 = val;
				},
				val =>
				{
					model.Pass2Conc.KspCaF2 = val;
				},
				val =>
				{
					model.Pass2Conc.KspSrSO4 = val;
				},
				val =>
				{
					model.Pass2Conc.SilicaSat = val;
				},
				val =>
				{
					model.Pass2Conc.LSI = val;
				},
				val =>
				{
					model.Pass2Conc.SDSI = val;
				}
			);

			// These locals collect Dosage's outputs. Neither dosageText, chemicalUsageText nor
			// warnings is written back to the model here; only passWarnings is copied into each
			// pass after its Dosage call.
			String chemicalUsageText = "",
					dosageText = "",
					warnings = "",
					passWarnings = "",
					sScalant = "";

			Double scalantDose = 0.0,
					scalantVolume = 0.0,
					scalantPermeateVolume = 0.0,
					scalantDailyUsage = 0.0,
					scalantMonthlyUsage = 0.0;

			// Pass 0 is scored with model.LSI and the raw-water saturations, not with the
			// concentrate values computed above.
			Dosage(
				model,
				0,
				ref dosageText,
				ref warnings,
				ref passWarnings,
				ref chemicalUsageText,
				model.LSI,
				model.RawWater.KspCaSO4,
				model.RawWater.KspCaF2,
				model.RawWater.KspSrSO4,
				model.RawWater.KspBaSO4,
				model.RawWater.SilicaSat,
				ref sScalant,
				ref scalantDose,
				ref scalantVolume,
				ref scalantPermeateVolume,
				ref scalantDailyUsage,
				ref scalantMonthlyUsage
			);

			model.Pass[0].Warnings = passWarnings;
			// Cleared so the pass-1 call below starts its warning list from empty and does not
			// repeat pass 0's warnings.
			passWarnings = "";

			// Pass 1 is scored from the Pass2Conc values. This call runs even when EnablePass2 is
			// false, so Pass[1].Warnings is assigned on every successful Calc.
			Dosage(
				model,
				1,
				ref dosageText,
				ref warnings,
				ref passWarnings,
				ref chemicalUsageText,
				model.Pass2Conc.LSI,
				model.Pass2Conc.KspCaSO4,
				model.Pass2Conc.KspCaF2,
				model.Pass2Conc.KspSrSO4,
				model.Pass2Conc.KspBaSO4,
				model.Pass2Conc.SilicaSat,
				ref sScalant,
				ref scalantDose,
				ref scalantVolume,
				ref scalantPermeateVolume,
				ref scalantDailyUsage,
				ref scalantMonthlyUsage
			);

			model.Pass[1].Warnings = passWarnings;

			if (model.EnablePass2)
			{
				// Overall recovery divides the pass-2 product by the fresh feed, which is stage-1
				// feed minus the recirculated flow that Calc2Pass set. Example: product 80,
				// stage-1 FeedFlow 120 and RecircFlow 20 give 100 * 80 / 100 = 80%.
				model.OverallSystemRecovery = 100.0 * model.Pass[1].ProductFlow / (model.Pass[0].StageData[0].FeedFlow - model.Pass[0].RecircFlow);
			}

			return new ServiceResult(Result.Success, model);
		}

		/// <summary>
		/// Builds a pass's starting state in a fixed order, where each step reads what the earlier
		/// ones set. ResetData zeroes scalars, InitData copies stage geometry, InitIons sets feed
		/// ions and dosing, TempConv sets ftemp, FlowConv sets PProd, InitFlow derives feed and
		/// ageing, MembranInfo loads constants and InitPressure brackets the pressure. The flag
		/// chooses the feed: 0 loads raw ions into pass 0, 1 leaves pass 0's t_ion_ppm as it
		/// stands, 2 feeds pass 1 from pass 0's permeate, and 3 blends raw feed with pass 1's
		/// concentrate.
		/// </summary>
		private ServiceResult Initialize(ProjectionModel model, int passNumber, int flag)
		{
			ResetData(model, passNumber);
			InitData(model, passNumber);
			InitIons(model, flag);
			TempConv(model, passNumber);
			FlowConv(model, passNumber);
			InitFlow(model, passNumber);
			MembranInfo(model, passNumber);
			return InitPressure(model, passNumber);
		}

		/// <summary>
		/// Zeroes the per-pass scalar working fields so that sums such as TotalArea, el_tot,
		/// prod_toti, prod_totp and deltapav start fresh before MembranInfo and InitPressure add
		/// into them. Ion tables and per-stage arrays are not touched here, which is what lets
		/// InitIons flags 1 and 3 reuse earlier ion values. RetStatus returns to 0, the state in
		/// which Calc1Pass calls Iterate.
		/// </summary>
		private void ResetData(ProjectionModel model, int passNumber)
		{
			model.Pass[passNumber].CalcData.fc022 = 0.0;
			model.Pass[passNumber].CalcData.Feed_Ret = 0.0;
			model.Pass[passNumber].CalcData.Con_Ret = 0.0;
			model.Pass[passNumber].CalcData.cph = 0.0;

			//This is important!!. The Feed pH in First Pass would
			//be modified for the second pass calculation. But it 
			//should be kept at the actual Feed pH for the first pass.
			if (passNumber == 0)
			{
				model.Pass[passNumber].CalcData.pph = 0.0;
			}

			model.Pass[passNumber].CalcData.dos = 0.0;
			model.Pass[passNumber].CalcData.RetStatus = 0;
			model.Pass[passNumber].CalcData.cph2 = 0.0;
			model.Pass[passNumber].CalcData.pph2 = 0.0;
			model.Pass[passNumber].CalcData.age = 0.0;
			model.Pass[passNumber].CalcData.bfact = 0.0;
			model.Pass[passNumber].CalcData.ftemp = 0.0;
			model.Pass[passNumber].CalcData.TCor = 0.0;
			model.Pass[passNumber].CalcData.PProd = 0.0;
			model.Pass[passNumber].CalcData.sp_fact = 0.0;
			model.Pass[passNumber].CalcData.fee = 0.0;
			model.Pass[passNumber].CalcData.con = 0.0;
			model.Pass[passNumber].CalcData.fco3 = 0.0;
			model.Pass[passNumber].CalcData.fco2 = 0.0;
			model.Pass[passNumber].CalcData.fhco3 = 0.0;
			model.Pass[passNumber].CalcData.acids = 0.0;
			model.Pass[passNumber].CalcData.acidc = 0.0;
			model.Pass[passNumber].CalcData.caustic = 0.0;
			model.Pass[passNumber].CalcData.fcl = 0.0;
			model.Pass[passNumber].CalcData.fso4 = 0.0;
			model.Pass[passNumber].CalcData.fna = 0.0;
			model.Pass[passNumber].CalcData.prod_toti = 0.0;
			model.Pass[passNumber].CalcData.prod_totp = 0.0;
			model.Pass[passNumber].CalcData.deltapav = 0.0;
			model.Pass[passNumber].CalcData.osm_c = 0.0;
			model.Pass[passNumber].CalcData.feedav = 0.0;
			model.Pass[passNumber].CalcData.pnetn_av = 0.0;
			model.Pass[passNumber].CalcData.flow_ft = 0.0;
			model.Pass[passNumber].CalcData.rec_l = 0.0;
			model.Pass[passNumber].CalcData.rec_h = 0.0;
			model.Pass[passNumber].CalcData.rec_av = 0.0;
			model.Pass[passNumber].CalcData.pressf = 0.0;
			model.Pass[passNumber].CalcData.Rec = 0.0;
			model.Pass[passNumber].CalcData.p_salp = 0.0;
			model.Pass[passNumber].CalcData.p_prod = 0.0;
			model.Pass[passNumber].CalcData.flow_f = 0.0;
			model.Pass[passNumber].CalcData.flow_pt = 0.0;
			model.Pass[passNumber].CalcData.press_l = 0.0;
			model.Pass[passNumber].CalcData.press_h = 0.0;
			model.Pass[passNumber].CalcData.flow_b = 0.0;
			model.Pass[passNumber].CalcData.flow_bav = 0.0;
			model.Pass[passNumber].CalcData.deltap = 0.0;
			model.Pass[passNumber].CalcData.pneti = 0.0;
			model.Pass[passNumber].CalcData.prod = 0.0;
			model.Pass[passNumber].CalcData.feed = 0.0;
			model.Pass[passNumber].CalcData.sumfp = 0.0;
			model.Pass[passNumber].CalcData.fdecl = 0.0;
			model.Pass[passNumber].CalcData.avsp = 0.0;
			model.Pass[passNumber].CalcData.osma = 0.0;
			model.Pass[passNumber].CalcData.osmb = 0.0;
			model.Pass[passNumber].CalcData.tdsf = 0.0;
			model.Pass[passNumber].CalcData.avg_ppress = 0.0;
			model.Pass[passNumber].CalcData.ppress_sum = 0.0;
			model.Pass[passNumber].CalcData.ftemp2 = 0.0;
			model.Pass[passNumber].CalcData.pprod2 = 0.0;
			model.Pass[passNumber].CalcData.Blend = 0.0;
			model.Pass[passNumber].CalcData.recint = 0.0;
			model.Pass[passNumber].CalcData.start = 0.0;
			model.Pass[passNumber].CalcData.elapsed = 0.0;
			model.Pass[passNumber].CalcData.ph = 0.0;
			model.Pass[passNumber].CalcData.fph = 0.0;
			model.Pass[passNumber].CalcData.feedflow = 0.0;
			model.Pass[passNumber].CalcData.nbanks = 0;
			model.Pass[passNumber].CalcData.el_tot = 0.0;
			model.Pass[passNumber].CalcData.str = "";
			model.Pass[passNumber].CalcData.ptr = "";
			model.Pass[passNumber].CalcData.ptr2 = "";
			model.Pass[passNumber].CalcData.tdsc = 0.0;
			model.Pass[passNumber].CalcData.TotalArea = 0.0;
		}

		/// <summary>
		/// Copies stage counts into CalcData for each stage. When UnitType equals "metric"
		/// (ignoring case), entered permeate and boost pressures are divided by _PSItoBAR, so 1 bar
		/// becomes about 14.5; otherwise they pass through unchanged.
		/// </summary>
		private void InitData(ProjectionModel model, int passNumber)
		{
			//convert PSI to Bar
			Double convFactor = (String.Compare(model.Pass[0].UnitType, "metric", true) == 0) ? _PSItoBAR : 1.0;

			// nbanks is the stage count that every later per-stage loop runs to.
			model.Pass[passNumber].CalcData.nbanks = model.Pass[passNumber].StageData.Count;

			for (var i = 0; i < model.Pass[passNumber].CalcData.nbanks; i++)
			{
				model.Pass[passNumber].CalcData.Tube[i] = model.Pass[passNumber].StageData[i].NumberPressureVessels;
				model.Pass[passNumber].CalcData.El_tu[i] = model.Pass[passNumber].StageData[i].ElementsVessel;
				model.Pass[passNumber].CalcData.Ppress[i] = model.Pass[passNumber].StageData[i].PermeatePressure / convFactor;

				//Booster pressure is added downstream.
				//Neglect Booster pressure on first stage irrespective of the way the data has been entered.
				if (passNumber == 0 && i == 0)
				{
					model.Pass[passNumber].CalcData.BoostPress[i] = 0;
				}
				else
				{
					model.Pass[passNumber].CalcData.BoostPress[i] = model.Pass[passNumber].StageData[i].BoostPressure / convFactor;
				}
			}
		}

		/// <summary>
		/// Sets a pass's feed ions and its pH-adjusted chemistry according to flag. ion_ppm keeps
		/// the raw values used by the carbonate math, ion_ppmf holds the feed that Calc2Pass sums
		/// for convergence, and t_ion_ppm is the working feed that receives acid or caustic ions.
		/// passIndex picks whose dosing is computed, and is 1 only for flag 2.
		/// </summary>
		private void InitIons(ProjectionModel model, Int32 flag)
		{
			Int32 passIndex = 0;

			if (flag == 0 || flag == 3)
			{
				// The fourteen ion slots are copied into all three arrays, so model.Ions needs at
				// least 14 entries.
				model.Pass[0].CalcData.t_ion_ppm[0] = model.Ions[0].Value;
				model.Pass[0].CalcData.ion_ppmf[0] = model.Ions[0].Value; //F_ions
				model.Pass[0].CalcData.ion_ppm[0] = model.Ions[0].Value;
				model.Pass[0].CalcData.t_ion_ppm[1] = model.Ions[1].Value;
				model.Pass[0].CalcData.ion_ppmf[1] = model.Ions[1].Value;
				model.Pass[0].CalcData.ion_ppm[1] = model.Ions[1].Value;
				model.Pass[0].CalcData.t_ion_ppm[2] = model.Ions[2].Value;
				model.Pass[0].CalcData.ion_ppmf[2] = model.Ions[2].Value;
				model.Pass[0].CalcData.ion_ppm[2] = model.Ions[2].Value;
				model.Pass[0].CalcData.t_ion_ppm[3] = model.Ions[3].Value;
				model.Pass[0].CalcData.ion_ppmf[3] = model.Ions[3].Value;
				model.Pass[0].CalcData.ion_ppm[3] = model.Ions[3].Value;
				model.Pass[0].CalcData.t_ion_ppm[4] = model.Ions[4].Value;
				model.Pass[0].CalcData.ion_ppmf[4] = model.Ions[4].Value;
				model.Pass[0].CalcData.ion_ppm[4] = model.Ions[4].Value;
				model.Pass[0].CalcData.t_ion_ppm[5] = model.Ions[5].Value;
				model.Pass[0].CalcData.ion_ppmf[5] = model.Ions[5].Value;
				model.Pass[0].CalcData.ion_ppm[5] = model.Ions[5].Value;
				model.Pass[0].CalcData.t_ion_ppm[6] = model.Ions[6].Value;
				model.Pass[0].CalcData.ion_ppmf[6] = model.Ions[6].Value;
				model.Pass[0].CalcData.ion_ppm[6] = model.Ions[6].Value;
				model.Pass[0].CalcData.t_ion_ppm[7] = model.Ions[7].Value;
				model.Pass[0].CalcData.ion_ppmf[7] = model.Ions[7].Value;
				model.Pass[0].CalcData.ion_ppm[7] = model.Ions[7].Value;
				model.Pass[0].CalcData.t_ion_ppm[8] = model.Ions[8].Value;
				model.Pass[0].CalcData.ion_ppmf[8] = model.Ions[8].Value;
				model.Pass[0].CalcData.ion_ppm[8] = model.Ions[8].Value;

				model.Pass[0].CalcData.t_ion_ppm[9] = model.Ions[9].Value;
				model.Pass[0].CalcData.ion_ppmf[9] = model.Ions[9].Value;
				model.Pass[0].CalcData.ion_ppm[9] = model.Ions[9].Value;

				model.Pass[0].CalcData.t_ion_ppm[10] = model.Ions[10].Value;
				model.Pass[0].CalcData.ion_ppmf[10] = model.Ions[10].Value;
				model.Pass[0].CalcData.ion_ppm[10] = model.Ions[10].Value;

				model.Pass[0].CalcData.t_ion_ppm[11] = model.Ions[11].Value;
				model.Pass[0].CalcData.ion_ppmf[11] = model.Ions[11].Value;
				model.Pass[0].CalcData.ion_ppm[11] = model.Ions[11].Value;

				model.Pass[0].CalcData.t_ion_ppm[12] = model.Ions[12].Value;
				model.Pass[0].CalcData.ion_ppmf[12] = model.Ions[12].Value;
				model.Pass[0].CalcData.ion_ppm[12] = model.Ions[12].Value;

				model.Pass[0].CalcData.t_ion_ppm[13] = model.Ions[13].Value;
				model.Pass[0].CalcData.ion_ppmf[13] = model.Ions[13].Value;
				model.Pass[0].CalcData.ion_ppm[13] = model.Ions[13].Value;
			}

			if (flag == 2)
			{
				passIndex = 1;
				for (var i = 0; i <= 13; i++)
				{
					// Pass 1's working, feed and raw ions all become pass 0's blended permeate, so
					// Calc1Pass must already have run on pass 0.
					model.Pass[1].CalcData.t_ion_ppm[i] = model.Pass[0].CalcData.ion_ppmp[i];
					model.Pass[1].CalcData.ion_ppmf[i] = model.Pass[0].CalcData.ion_ppmp[i];
					model.Pass[1].CalcData.ion_ppm[i] = model.Pass[0].CalcData.ion_ppmp[i];
				}
			}

			if (flag == 3)
			{
				// Pass 0's feed is mixed with the returned pass-1 concentrate. Example: pass 0
				// product 100 at 75% gives a feed of 133.33; pass 1 product 80 leaves a return of
				// 20. feedFraction is then 113.33 / 133.33 = 0.85 and returnFraction 0.15, so 1000
				// ppm raw with 50 ppm returned gives 857.5.
				var returnFlow = model.Pass[0].ProductFlow - model.Pass[1].ProductFlow;
				var feedFraction = (((model.Pass[0].ProductFlow) * 100.0 / model.Pass[0].Recovery) - returnFlow) / ((model.Pass[0].ProductFlow) * 100.0 / model.Pass[0].Recovery);
				var returnFraction = returnFlow / ((model.Pass[0].ProductFlow) * 100.0 / model.Pass[0].Recovery);

				for (var i = 0; i <= 13; i++)
				{
					// t_ion_ppm must be computed from ion_ppmf before ion_ppmf is overwritten on
					// the next line. In the other order the second line would blend an already
					// blended value.
					model.Pass[0].CalcData.t_ion_ppm[i] = model.Pass[0].CalcData.ion_ppmf[i] * feedFraction + model.Pass[1].CalcData.ion_ppmc[i] * returnFraction;
					model.Pass[0].CalcData.ion_ppmf[i] = model.Pass[0].CalcData.ion_ppmf[i] * feedFraction + model.Pass[1].CalcData.ion_ppmc[i] * returnFraction;
				}
			}

			double adjustedpH;

			if (flag == 2)
			{
				// For pass 1 the incoming pH is pass 0's permeate pH, pph. A positive AdjustedpH
				// overrides the target fph; otherwise the target equals the incoming pH and no
				// dose follows.
				adjustedpH = model.Pass[1].AdjustedpH > 0 ? (Double)model.Pass[1].AdjustedpH : 0;
				model.Pass[1].RawWaterpH = model.Pass[0].CalcData.pph;
				model.Pass[1].CalcData.ph = model.Pass[0].CalcData.pph;
				model.Pass[1].CalcData.fph = adjustedpH > 0 ? adjustedpH : model.Pass[0].CalcData.pph;

				// Lowering pH picks an acid: HCl is kept if already chosen, and any other type
				// becomes H2SO4. Raising pH picks NaOH. Equal pH leaves ChemType as entered.
				if (model.Pass[1].CalcData.fph < model.Pass[1].CalcData.ph)
				{
					if (model.Pass[1].ChemType != "HCl")
					{
						model.Pass[1].ChemType = "H2SO4";
					}
					else
					{
						model.Pass[1].ChemType = "HCl";
					}
				}

				if (model.Pass[1].CalcData.fph > model.Pass[1].CalcData.ph)
				{
					model.Pass[1].ChemType = "NaOH";
				}
			}
			else
			{

				adjustedpH = model.Pass[0].AdjustedpH > 0 ? (Double)model.Pass[0].AdjustedpH : 0;
				// Pass 0 measures from model.pH but targets RawWaterpH when no adjustment is
				// given. Init sets both from the same model value.
				model.Pass[0].CalcData.ph = model.pH;
				model.Pass[0].CalcData.fph = adjustedpH > 0 ? adjustedpH : model.Pass[0].RawWaterpH;

				if (model.Pass[0].CalcData.fph < model.Pass[0].CalcData.ph)
				{
					if (model.Pass[0].ChemType != "HCl")
					{
						model.Pass[0].ChemType = "H2SO4";
					}
					else
					{
						model.Pass[0].ChemType = "HCl";
					}
				}

				if (model.Pass[0].CalcData.fph > model.Pass[0].CalcData.ph)
				{
					model.Pass[0].ChemType = "NaOH";
				}
			}

			// Flag 2 uses pass 1's chemical; flags 0, 1 and 3 use pass 0's.
			String chemType = model.Pass[1].ChemType;

			if (flag == 0 || flag == 1 || flag == 3)
			{
				chemType = model.Pass[0].ChemType;
			}

			// With a chemical, the carbonate split is recomputed at the target pH (alk_ph3 when
			// raising, alk_ph2 otherwise). The results replace the carbonate (slot 7) and
			// bicarbonate (slot 8) feed values after division by 1.667 and 0.82. With "None", only
			// fco2 is derived from bicarbonate; for example, 100 ppm at fph 7.3 gives 0.82 * 100 /
			// 10^1 = 8.2.
			if (chemType != "None")
			{
				if (model.Pass[passIndex].CalcData.ph < model.Pass[passIndex].CalcData.fph)
				{
					alk_ph3(model, passIndex);
				}
				else
				{
					alk_ph2(model, passIndex);
				}

				model.Pass[passIndex].CalcData.t_ion_ppm[7] = model.Pass[passIndex].CalcData.fco3 / 1.667;
				model.Pass[passIndex].CalcData.ion_ppmf[7] = model.Pass[passIndex].CalcData.t_ion_ppm[7];
				model.Pass[passIndex].CalcData.t_ion_ppm[8] = model.Pass[passIndex].CalcData.fhco3 / 0.82;
				model.Pass[passIndex].CalcData.ion_ppmf[8] = model.Pass[passIndex].CalcData.t_ion_ppm[8];
			}
			else
			{
				model.Pass[passIndex].CalcData.fco2 = 0.82 * model.Pass[passIndex].CalcData.t_ion_ppm[8] / Math.Pow(10.0, model.Pass[passIndex].CalcData.fph - 6.3);
			}

			// The 0.005 dead band stops tiny pH differences from adding ions or a dose. Sulfuric
			// acid adds fso4 to slot 9 and HCl adds fcl to slot 10. dos is the amount divided by
			// 0.98 or 0.37; for example, acids 49 gives dos 50 for H2SO4.
			if (model.Pass[passIndex].CalcData.ph - model.Pass[passIndex].CalcData.fph > 0.005)
			{
				if (chemType == "H2SO4")
				{
					model.Pass[passIndex].CalcData.t_ion_ppm[9] = model.Pass[passIndex].CalcData.t_ion_ppm[9] + model.Pass[passIndex].CalcData.fso4;
					model.Pass[passIndex].CalcData.ion_ppmf[9] = model.Pass[passIndex].CalcData.t_ion_ppm[9];
					model.Pass[passIndex].CalcData.dos = model.Pass[passIndex].CalcData.acids / 0.98;
				}

				if (chemType == "HCl")
				{
					model.Pass[passIndex].CalcData.t_ion_ppm[10] = model.Pass[passIndex].CalcData.t_ion_ppm[10] + model.Pass[passIndex].CalcData.fcl;
					model.Pass[passIndex].CalcData.ion_ppmf[10] = model.Pass[passIndex].CalcData.t_ion_ppm[10];
					model.Pass[passIndex].CalcData.dos = model.Pass[passIndex].CalcData.acidc / 0.37;
				}
			}

			// Caustic adds fna to slot 2, and dos = caustic / 0.3, so caustic 15 gives dos 50.
			if (model.Pass[passIndex].CalcData.fph - model.Pass[passIndex].CalcData.ph > 0.005 && chemType == "NaOH")
			{
				model.Pass[passIndex].CalcData.t_ion_ppm[2] = model.Pass[passIndex].CalcData.t_ion_ppm[2] + model.Pass[passIndex].CalcData.fna;
				model.Pass[passIndex].CalcData.ion_ppmf[2] = model.Pass[passIndex].CalcData.t_ion_ppm[2];
				model.Pass[passIndex].CalcData.dos = model.Pass[passIndex].CalcData.caustic / 0.3;
			}
		}

		/// <summary>
		/// Computes the feed carbonate species at the target pH fph, and the acid amount needed to
		/// reach it. alfa is a total-carbonate figure: below pH 8.3 it is bicarbonate scaled by w4
		/// at the raw pH, and above 8.3 it is the bicarbonate term plus the carbonate term.
		/// Example: pH 7 gives w 1e-7 and w4 ≈ 0.2247 + 0.00047 + 1 = 1.2252, so 122 ppm
		/// bicarbonate gives alfa ≈ 0.002 * 1.2252 ≈ 0.00245.
		/// </summary>
		private void alk_ph2(ProjectionModel model, Int32 passNumber)
		{
			//CO3= + H+ <=> HCO3-
			Double k1 = 4.45E-7;
			//HCO3- + H+ <=> CO2 + H2O
			Double k2 = 4.69E-11;

			//W+ Water
			Double w = 0,
					alfa = 0,
					w4;

			if (model.Pass[passNumber].CalcData.ph < 8.3)
			{
				w = Math.Pow(10.0, -model.Pass[passNumber].CalcData.ph);
				w4 = w / k1 + k2 / w + 1;
				alfa = model.Pass[passNumber].CalcData.ion_ppm[8] / 61000.0 * w4;
			}
			else
			{
				alfa = model.Pass[passNumber].CalcData.ion_ppm[8] / 61000.0 + model.Pass[passNumber].CalcData.ion_ppm[7] / 60000.0;
			}

			w = Math.Pow(10.0, -model.Pass[passNumber].CalcData.fph);
			w4 = w / k1 + k2 / w + 1;

			// The species are taken through Log10 of alfa, so alfa must be positive. Zero
			// carbonate zeroes every species and the acid amount.
			if (alfa > 0.0)
			{
				model.Pass[passNumber].CalcData.fco2 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4) + Math.Log10(w / k1)) * 44000.0;
				model.Pass[passNumber].CalcData.fhco3 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4)) * 50000.0;
				model.Pass[passNumber].CalcData.fco3 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4) + Math.Log10(k2 / w)) * 100000.0;

				// Acid is computed only when pH drops by more than 0.005. Otherwise acids keeps
				// the zero that ResetData left.
				if (model.Pass[passNumber].CalcData.ph - model.Pass[passNumber].CalcData.fph > 0.005)
				{
					model.Pass[passNumber].CalcData.acids = 0.98 * (0.820 * model.Pass[passNumber].CalcData.ion_ppm[8] -
																	model.Pass[passNumber].CalcData.fhco3 +
																	1.667 * model.Pass[passNumber].CalcData.ion_ppm[7] -
																	model.Pass[passNumber].CalcData.fco3)
																+ (1E-14 / Math.Pow(10.0, (-1.0 * model.Pass[passNumber].CalcData.ph))
																	- 1E-14 / Math.Pow(10.0, (-1.0 * model.Pass[passNumber].CalcData.fph))) * 50000.0;
				}
			}
			else
			{
				model.Pass[passNumber].CalcData.fco2 = 0.0;
				model.Pass[passNumber].CalcData.fco3 = 0.0;
				model.Pass[passNumber].CalcData.fhco3 = 0.0;
				model.Pass[passNumber].CalcData.acids = 0.0;
			}

			// Amounts below 0.01 count as no dose. acidc, fso4 and fcl are fixed multiples: acids
			// 10 gives acidc 7.4, fso4 9.8 and fcl 7.178.
			if (model.Pass[passNumber].CalcData.acids < 0.01)
			{
				model.Pass[passNumber].CalcData.acids = 0.0;
			}

			model.Pass[passNumber].CalcData.acidc = 0.74 * model.Pass[passNumber].CalcData.acids;
			model.Pass[passNumber].CalcData.fso4 = 0.98 * model.Pass[passNumber].CalcData.acids;
			model.Pass[passNumber].CalcData.fcl = 0.97 * model.Pass[passNumber].CalcData.acidc;
		}

		/// <summary>
		/// Same carbonate split as alk_ph2, but for raising pH. The caustic amount comes from the
		/// rise in bicarbonate and carbonate plus the water term. It stays at ResetData's zero when
		/// the rise is 0.005 or less.
		/// </summary>
		private void alk_ph3(ProjectionModel model, Int32 passNumber)
		{
			//CO3= + H+ <=> HCO3-
			Double k1 = 4.45E-7;
			//HCO3- + H+ <=> CO2 + H2O
			Double k2 = 4.69E-11;

			//W+ Water
			Double w = 0,
					alfa = 0,
					w4;

			if (model.Pass[passNumber].CalcData.ph < 8.3)
			{
				w = Math.Pow(10.0, -model.Pass[passNumber].CalcData.ph);
				w4 = w / k1 + k2 / w + 1;
				alfa = model.Pass[passNumber].CalcData.ion_ppm[8] / 61000.0 * w4;
			}
			else
			{
				alfa = model.Pass[passNumber].CalcData.ion_ppm[8] / 61000.0 + model.Pass[passNumber].CalcData.ion_ppm[7] / 60000.0;
			}

			w = Math.Pow(10.0, -model.Pass[passNumber].CalcData.fph);
			w4 = w / k1 + k2 / w + 1;

			if (alfa > 0.0)
			{
				model.Pass[passNumber].CalcData.fco2 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4) + Math.Log10(w / k1)) * 44000.0;
				model.Pass[passNumber].CalcData.fhco3 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4)) * 50000.0;
				model.Pass[passNumber].CalcData.fco3 = Math.Pow(10.0, Math.Log10(alfa) - Math.Log10(w4) + Math.Log10(k2 / w)) * 100000.0;

				if (model.Pass[passNumber].CalcData.fph - model.Pass[passNumber].CalcData.ph > 0.005)
				{
					model.Pass[passNumber].CalcData.caustic = 0.80 * (model.Pass[passNumber].CalcData.fhco3 -
																		0.82 * model.Pass[passNumber].CalcData.ion_ppm[8] +
																		model.Pass[passNumber].CalcData.fco3 -
																		1.667 * model.Pass[passNumber].CalcData.ion_ppm[7])
																	+ (1E-14 / Math.Pow(10.0, (-1.0 * model.Pass[passNumber].CalcData.ph))
																		- 1E-14 / Math.Pow(10.0, (-1.0 * model.Pass[passNumber].CalcData.fph))) * 50000.0;

				}
			}
			else
			{
				model.Pass[passNumber].CalcData.fco2 = 0.0;
				model.Pass[passNumber].CalcData.fco3 = 0.0;
				model.Pass[passNumber].CalcData.fhco3 = 0.0;
				model.Pass[passNumber].CalcData.caustic = 0.0;
			}

			// fna follows caustic even when caustic is zero. Example: caustic 20 gives fna 11.5.
			model.Pass[passNumber].CalcData.fna = 0.575 * model.Pass[passNumber].CalcData.caustic;
		}

		/// <summary>
		/// Always reads Pass[0]'s temperature and unit, so both passes run at the same ftemp.
		/// </summary>
		private void TempConv(ProjectionModel model, Int32 passNumber)
		{
			if (model.Pass[0].FeedTempUnit == "C")
			{
				model.Pass[passNumber].CalcData.ftemp = model.Pass[0].FeedTemp;
			}
			else
			{
				model.Pass[passNumber].CalcData.ftemp = ((model.Pass[0].FeedTemp - 32.0) / 1.8);
			}

			//Present the temperature in Degrees C in PANumd(2).
			model.Pass[passNumber].CalcData.PANumd[2] = model.Pass[passNumber].CalcData.ftemp.ToString();
		}

		/// <summary>
		/// Turns a pass's ProductFlow into PProd, the flow basis that InitFlow and Iterate divide
		/// by Rec and 1440. Metric flows are scaled by 264.2 * 24 and others by 1440, so
		/// ProductFlow 10 gives 63,408 or 14,400. Recirc and Blend come from Pass[0] for either
		/// pass. CalcWithRecirc calls this directly to read Recirc before clearing RecircFlow.
		/// </summary>
		public void FlowConv(ProjectionModel model, Int32 passNumber)
		{
			model.Pass[passNumber].CalcData.prod = model.Pass[passNumber].ProductFlow;
			if (model.Pass[0].UnitType == "metric")
			{
				model.Pass[passNumber].CalcData.PProd = model.Pass[passNumber].CalcData.prod * 264.2 * 24.0;
				model.Pass[passNumber].CalcData.Recirc = model.Pass[0].RecircFlow * 264.2 * 24.0;
				model.Pass[passNumber].CalcData.Blend = model.Pass[0].BlendFlow * 264.2 * 24.0;
			}
			else
			{
				model.Pass[passNumber].CalcData.PProd = model.Pass[passNumber].CalcData.prod * 1440.0;
				model.Pass[passNumber].CalcData.Recirc = model.Pass[0].RecircFlow * 1440.0;
				model.Pass[passNumber].CalcData.Blend = model.Pass[0].BlendFlow * 1440.0;
			}

			model.Pass[passNumber].CalcData.PANumd[3] = model.Pass[passNumber].CalcData.PProd.ToString();
			model.Pass[passNumber].CalcData.PANumd[17] = model.Pass[passNumber].CalcData.RecircFlow.ToString();
			model.Pass[passNumber].CalcData.PANumd[18] = model.Pass[passNumber].CalcData.Blend.ToString();
		}

		private void InitFlow(ProjectionModel model, Int32 passNumber)
		{
			if (passNumber == 1)
			{
				// Pass 1's recovery is derived rather than entered: product 80 against pass 0's
				// product 100 gives 80%. Pass 0's ProductFlow must be nonzero.
				model.Pass[1].Recovery = 100.0 * model.Pass[1].ProductFlow / model.Pass[0].ProductFlow;
			}

			model.Pass[passNumber].CalcData.Rec = model.Pass[passNumber].Recovery / 100.0;
			// recint is PProd over this feed. Iterate uses it for its log-mean first guess at
			// permeate ions.
			model.Pass[passNumber].CalcData.feed = model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.Rec + model.Pass[passNumber].CalcData.RecircFlow;

			model.Pass[passNumber].CalcData.feedflow = model.Pass[passNumber].CalcData.feed;
			model.Pass[passNumber].CalcData.recint = model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.feed;
			model.Pass[passNumber].CalcData.age = model.Pass[passNumber].Age;
			model.Pass[passNumber].CalcData.sp_fact = model.Pass[passNumber].SaltPassageIncreaseFactor;

			if (model.Pass[passNumber].CalcData.sp_fact == 0.0)
			{
				model.Pass[passNumber].CalcData.sp_fact = 1.0;
			}

			// Together with the next line this gives bfact = sp_fact^(age / 3). sp_fact 1.1 at age
			// 3 gives 1.1, and any factor at age 0 gives 1. A zero factor is replaced by 1 first
			// so that Log does not return negative infinity.
			model.Pass[passNumber].CalcData.bfact = Math.Log(model.Pass[passNumber].CalcData.sp_fact) / 3.0;
			
			model.Pass[passNumber].CalcData.bfact = Math.Exp(model.Pass[passNumber].CalcData.bfact * model.Pass[passNumber].CalcData.age);

			// A zero age is replaced only after bfact is set, so bfact stays 1. The replacement
			// keeps MembranInfo's Math.Pow(age * 365, -fdecl) away from a zero base, which gives
			// infinity for a positive fdecl.
			if (model.Pass[passNumber].CalcData.age == 0.0)
			{
				model.Pass[passNumber].CalcData.age = 0.002739726027;
			}
		}

		/// <summary>
		/// Loads per-stage element constants from _elements using the stage's Model string. TCor,
		/// Rej_Ions and fdecl are single fields rewritten for each stage, so after the loop they
		/// hold the last stage's values. pnetn, col, area, leak, pcoef, rej, atc, afact and pExp
		/// are stored per stage. TotalArea and el_tot accumulate onto the zeros ResetData left.
		/// </summary>
		private void MembranInfo(ProjectionModel model, Int32 passNumber)
		{
			for (var i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
			{
				String modelNumber = GetModelNumber(model, passNumber, i);

				// TCor is 1 at 25 C and changes exponentially with the element's TCor coefficient
				// as ftemp moves away from 25.
				model.Pass[passNumber].CalcData.TCor = Math.Exp(_elements[modelNumber].TCor * (1.0 / (273.0 + model.Pass[passNumber].CalcData.ftemp) - 1.0 / (273.0 + 25.0)));


				//Element model and rejection for ions
				model.Pass[passNumber].CalcData.pnetn[i] = _elements[modelNumber].PSTD;
				String elementType = _elements[modelNumber].Model;

				// col selects the Ion_Data column that Iterate_While uses (1 SB_Type, 2
				// A153_TS80_Type, 3 A152_ACM1_Type, anything else Other_Type); here Rej_Ions uses
				// the column named in each branch. Rej_Ions = 1 - (1 - Reject/100) * factor, so
				// Reject 99.5 with factor 1 gives 0.995.
				if (elementType == "SB" || elementType == "CA")
				{
					model.Pass[passNumber].CalcData.col[i] = 1.0;

					for (var j = 0; j <= 13; j++)
					{
						model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].SB_Type;
					}
				}
				else if (elementType == "X201" || elementType == "X-20")
				{
					model.Pass[passNumber].CalcData.col[i] = 2.0;

					for (var j = 0; j <= 13; j++)
					{
						model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].A153_TS80_Type;
					}
				}
				else if (elementType == "TS80" || elementType == "TS40" || elementType == "XN40" || elementType == "XN45")
				{
					model.Pass[passNumber].CalcData.col[i] = 4.0;

					for (var j = 0; j <= 13; j++)
					{
						model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].A153_TS80_Type;
					}
				}
				else if (elementType == "ACM1" ||
						elementType == "ACM2" ||
						elementType == "ACM3" ||
						elementType == "ACM4" ||
						elementType == "ACMB" ||
						elementType == "ACM")
				{
					model.Pass[passNumber].CalcData.col[i] = 3.0;

					for (var j = 0; j <= 13; j++)
					{
						model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].A152_ACM1_Type;
					}
				}
				else if (elementType == "ACMS")
				{
					model.Pass[passNumber].CalcData.col[i] = 3.0;

					for (var j = 0; j <= 13; j++)
					{
						model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].A152_ACM1_Type;
					}
				}
				else
				{
					model.Pass[passNumber].CalcData.col[i] = 4.0;

					// A zero Reject gives zero rejection for every ion instead of the formula's
					// value of 1 - factor.
					if (_elements[modelNumber].Reject == 0.0)
					{
						for (var j = 0; j <= 13; j++)
						{
							model.Pass[passNumber].CalcData.Rej_Ions[j] = 0.0;
						}
					}
					else
					{
						for (var j = 0; j <= 13; j++)
						{
							model.Pass[passNumber].CalcData.Rej_Ions[j] = 1.0 - ((100.0 - _elements[modelNumber].Reject) / 100.0) * model.Pass[passNumber].CalcData.Ion_Data[j].Other_Type;
						}
					}
				}


				//Membrane information
				model.Pass[passNumber].CalcData.el_bank[i] = model.Pass[passNumber].CalcData.El_tu[i] * model.Pass[passNumber].CalcData.Tube[i];
				model.Pass[passNumber].CalcData.area[i] = _elements[modelNumber].area;
				model.Pass[passNumber].CalcData.TotalArea = model.Pass[passNumber].CalcData.TotalArea + model.Pass[passNumber].CalcData.el_bank[i] * model.Pass[passNumber].CalcData.area[i];
				model.Pass[passNumber].CalcData.el_tot = model.Pass[passNumber].CalcData.el_tot + model.Pass[passNumber].CalcData.el_bank[i];
				model.Pass[passNumber].CalcData.leak[i] = _elements[modelNumber].leak;
				model.Pass[passNumber].CalcData.pcoef[i] = _elements[modelNumber].pcoef;

				if (_elements[modelNumber].Reject == 0.0)
				{
					model.Pass[passNumber].CalcData.rej[i] = 0.0;
				}
				else
				{
					// rej is the element passage (1 - Reject/100), raised by the ageing factor
					// bfact and divided by TCor. InitPressure multiplies it further in place, so
					// MembranInfo must run before every InitPressure.
					model.Pass[passNumber].CalcData.rej[i] = (1.0 - _elements[modelNumber].Reject / 100.0) * model.Pass[passNumber].CalcData.bfact / model.Pass[passNumber].CalcData.TCor;
				}

				model.Pass[passNumber].CalcData.atc[i] = _elements[modelNumber].Atc1 / model.Pass[passNumber].CalcData.TCor;
				model.Pass[passNumber].CalcData.fdecl = model.Pass[passNumber].FluxDecline;
				// afact is atc times (age * 365)^-fdecl, then times (1 + leak). Example: age 1 and
				// fdecl 0.05 give 365^-0.05 ≈ 0.745.
				model.Pass[passNumber].CalcData.afact[i] = model.Pass[passNumber].CalcData.atc[i] * Math.Pow(model.Pass[passNumber].CalcData.age * 365.0, -model.Pass[passNumber].CalcData.fdecl);
				model.Pass[passNumber].CalcData.afact[i] = model.Pass[passNumber].CalcData.afact[i] * (1.0 + model.Pass[passNumber].CalcData.leak[i]);

				model.Pass[passNumber].CalcData.pExp[i] = _elements[modelNumber].pExp;
			}
		}

		private String GetModelNumber(ProjectionModel model, Int32 passNumber, Int32 index)
		{
			return model.Pass[passNumber].StageData[index].Model;
		}

		/// <summary>
		/// Brackets the feed pressure for Iterate. The first loop estimates each stage's nominal
		/// permeate prod_snt and sums it into prod_toti, and into prod_totp weighted by pnetn. The
		/// second loop shares PProd among the stages in proportion to prod_snt, tracks the falling
		/// feed, and adds each stage's pressure drop at its mid-stage feed into deltapav. press_l
		/// is the average nominal pressure scaled to the target plus the feed osmotic pressure;
		/// press_h adds margins on top.
		/// </summary>
		private ServiceResult InitPressure(ProjectionModel model, Int32 passNumber)
		{
			for (int i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
			{
				model.Pass[passNumber].CalcData.prod_sn[i] = 0.0144 * model.Pass[passNumber].CalcData.afact[i] * model.Pass[passNumber].CalcData.area[i] * model.Pass[passNumber].CalcData.pnetn[i];
				model.Pass[passNumber].CalcData.prod_snt[i] = model.Pass[passNumber].CalcData.prod_sn[i] * model.Pass[passNumber].CalcData.el_bank[i];
				model.Pass[passNumber].CalcData.prod_toti = model.Pass[passNumber].CalcData.prod_toti + model.Pass[passNumber].CalcData.prod_snt[i];
				model.Pass[passNumber].CalcData.prod_totp = model.Pass[passNumber].CalcData.prod_totp + model.Pass[passNumber].CalcData.prod_snt[i] * model.Pass[passNumber].CalcData.pnetn[i];
			}

			for (int i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
			{
				model.Pass[passNumber].CalcData.feedav = (model.Pass[passNumber].CalcData.feed - 0.5 * model.Pass[passNumber].CalcData.prod_snt[i] * model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.prod_toti) / (1440.0 * model.Pass[passNumber].CalcData.Tube[i]);

				// A stage whose feed share per tube falls below 0.1 ends the run with an error.
				if (model.Pass[passNumber].CalcData.feedav < 0.1)
				{
					return new ServiceResult(Result.Error, "Program does not converge. FeedAv is too low.");
				}

				String modelNumber = GetModelNumber(model, passNumber, i);

				model.Pass[passNumber].CalcData.deltapav = model.Pass[passNumber].CalcData.deltapav + model.Pass[passNumber].CalcData.pcoef[i] *
					Math.Pow(model.Pass[passNumber].CalcData.feedav, _elements[modelNumber].pExp) * model.Pass[passNumber].CalcData.El_tu[i];

				model.Pass[passNumber].CalcData.feed = model.Pass[passNumber].CalcData.feed - model.Pass[passNumber].CalcData.prod_snt[i] * model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.prod_toti;
				// rej is scaled in place by atc, TCor, pnetn, area and 1e-5. This gives the
				// exponent form that Iterate_While applies to 1 - rec_av.
				model.Pass[passNumber].CalcData.rej[i] = model.Pass[passNumber].CalcData.rej[i] * model.Pass[passNumber].CalcData.atc[i] *
					model.Pass[passNumber].CalcData.TCor * model.Pass[passNumber].CalcData.pnetn[i] * model.Pass[passNumber].CalcData.area[i] * 0.00001;
			}

			model.Pass[passNumber].CalcData.pnetn_av = model.Pass[passNumber].CalcData.prod_totp / model.Pass[passNumber].CalcData.prod_toti;

			Osm_p(model.Pass[passNumber].CalcData.t_ion_ppm, model.Pass[passNumber].CalcData.ftemp,
				val =>
				{
					model.Pass[passNumber].CalcData.osm_c = val;
				},
				model.Pass[passNumber].CalcData.Ion_Data);

			// Nominal driving pressure scaled to the target product plus feed osmotic pressure.
			// Example: pnetn_av 150, PProd equal to prod_toti and osm_c 10 give press_l 160.
			model.Pass[passNumber].CalcData.press_l = model.Pass[passNumber].CalcData.pnetn_av * model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.prod_toti + model.Pass[passNumber].CalcData.osm_c;

			if (model.Pass[passNumber].CalcData.press_l < 5.0)
			{
				return new ServiceResult(Result.Error, "Pressure too low.");
			}

			model.Pass[passNumber].CalcData.ppress_sum = 0.0;

			// press_h is rewritten on each pass of this loop, so only the last one counts, when
			// avg_ppress is the full average. Example: press_l 150, osm_c 10, Rec 0.75, deltapav
			// 20, two stages and no permeate pressure give 150 + 40 + 20 + 20 = 230.
			for (int i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
			{
				model.Pass[passNumber].CalcData.ppress_sum = model.Pass[passNumber].CalcData.Ppress[i] - model.Pass[passNumber].CalcData.BoostPress[i] + model.Pass[passNumber].CalcData.ppress_sum;
				model.Pass[passNumber].CalcData.avg_ppress = model.Pass[passNumber].CalcData.ppress_sum / model.Pass[passNumber].CalcData.nbanks;
				model.Pass[passNumber].CalcData.press_h = model.Pass[passNumber].CalcData.press_l + model.Pass[passNumber].CalcData.osm_c * (1.0 / (1.0 - model.Pass[passNumber].CalcData.Rec)) +
					model.Pass[passNumber].CalcData.deltapav + 10.0 * model.Pass[passNumber].CalcData.nbanks + model.Pass[passNumber].CalcData.avg_ppress;
			}

			return new ServiceResult(Result.Success, null);
		}

		/// <summary>
		/// Returns the total ppm of all 14 slots and passes the osmotic pressure to osmp. Each
		/// ion's ppm is divided by its Ion_Data Weight, with a correction for total dissolved mass,
		/// and the result is scaled by 1.12 * (temp + 273).
		/// </summary>
		private Double Osm_p(Double[] ion_ppm, Double temp, Action<Double> osmp, List<IonDataTypeModel> ion_data)
		{
			Double[] fmm = new Double[14];

			Double yi = 0.0;
			Double fc = 0.0;

			for (int i = 0; i <= 13; i++)
			{
				fc += ion_ppm[i];
			}

			// Only slots 0 to 12 count toward osmotic pressure; slot 13 enters only the returned
			// total.
			for (int i = 0; i <= 12; i++)
			{
				fmm[i] = 0.001 * ion_ppm[i] / (ion_data[i].Weight * (1.0 - fc / 1000000.0));
				yi += fmm[i];
			}

			// Example: one ion at 1000 ppm with Weight 50 gives 0.001 * 1000 / (50 * 0.999) ≈
			// 0.02002. At 25 C that is 1.12 * 298 * 0.02002 ≈ 6.68.
			Double osmoticPressure = 1.12 * (temp + 273.0) * yi;

			osmp(osmoticPressure);

			return fc;
		}

		/// <summary>
		/// Runs the pressure iteration, checks each element's net driving pressure and beta, then
		/// turns the iteration's salt sums into permeate quality, stage results, pH and chemical
		/// dose. A nonzero RetStatus from Iterate skips that post-processing.
		/// </summary>
		private ServiceResult Calc1Pass(ProjectionModel model, Int32 passNumber)
		{
			// ResetData set RetStatus to 0, so Iterate runs once for each Initialize.
			if (model.Pass[passNumber].CalcData.RetStatus == 0)
			{
				Iterate(model, passNumber);
			}

			Int32 stageIndex, elementIndex;

			for (stageIndex = 0; stageIndex <= model.Pass[passNumber].CalcData.nbanks - 1; stageIndex++)
			{
				for (elementIndex = 1; elementIndex <= model.Pass[passNumber].CalcData.El_tu[stageIndex]; elementIndex++)
				{
					// pnetiElem is already stored in output units, so the limits are psi (1 and
					// 10) for imperial and bar (0.0689 and 0.69) otherwise. These checks run
					// before the RetStatus test, so a failed iteration can be reported as a
					// driving-pressure error.
					if (model.Pass[0].UnitType == "imperial")
					{
						//check is NDP < 1 psi or < 10 psi
						if (model.Pass[passNumber].CalcData.pnetiElem[stageIndex, elementIndex] < 1.0)
						{
							return new ServiceResult(Result.Error, "Net Driving Pressure is too low. Program Does Not Converge.");
						}

						if (model.Pass[passNumber].CalcData.pnetiElem[stageIndex, elementIndex] < 10.0)
						{
							model.Pass[passNumber].CalcData.PnetiWarning = 1;
						}
					}
					else
					{
						if (model.Pass[passNumber].CalcData.pnetiElem[stageIndex, elementIndex] < 0.0689)
						{
							return new ServiceResult(Result.Error, "Net Driving Pressure is too low. Program Does Not Converge.");
						}

						if (model.Pass[passNumber].CalcData.pnetiElem[stageIndex, elementIndex] < 0.69)
						{
							model.Pass[passNumber].CalcData.PnetiWarning = 1;
						}
					}

					// beta is kept per stage and holds the last converged element's value, so
					// every element of a stage tests the same number.
					if (model.Pass[passNumber].CalcData.beta[stageIndex] > 1.2)
					{
						model.Pass[passNumber].CalcData.BetaWarning = 1;
					}
				}
			}

			Double retStatus = model.Pass[passNumber].CalcData.RetStatus;

			// 6 is the Iterate_While timeout, 5 a dead end and 7 the bisection running out of
			// rounds.
			if (retStatus == 5 || retStatus == 6 || retStatus == 7)
			{
				return new ServiceResult(Result.Error, "Program Does Not Converge.");
			}

			if (retStatus == 0)
			{
				// When the first stage rejects ions, permeate ions come from total salt passage:
				// ion_ppmp = 1440 * scp / PProd. With rej[0] zero, ion_ppmp keeps the last
				// element's values from Iterate.
				if (model.Pass[passNumber].CalcData.rej[0] > 0.0)
				{
					for (int i = 0; i <= 13; i++)
					{
						model.Pass[passNumber].CalcData.ion_ppmp[i] = 1440.0 * model.Pass[passNumber].CalcData.scp[i] / model.Pass[passNumber].CalcData.PProd;
					}
				}

				for (int i = 0; i <= 13; i++)
				{
					// Blends bypass feed into the permeate, weighted by flow. Example: PProd 1000
					// at 10 ppm and Blend 200 at 500 ppm give 110,000 / 1200 ≈ 91.7 ppm.
					model.Pass[passNumber].CalcData.ion_ppmp[i] = (model.Pass[passNumber].CalcData.PProd * model.Pass[passNumber].CalcData.ion_ppmp[i] + model.Pass[passNumber].CalcData.Blend * model.Pass[passNumber].CalcData.t_ion_ppm[i]) / (model.Pass[passNumber].CalcData.PProd + model.Pass[passNumber].CalcData.Blend);
				}

				// A negative stage result sets RetStatus 1, skips pH and dose and is reported as
				// an error.
				if (Prepare_Passes(model, passNumber) != 0)
				{
					model.Pass[passNumber].CalcData.RetStatus = 1;
					return new ServiceResult(Result.Error, "A stage value is negative. Program Does Not Converge.");
				}
				else
				{
					model.Pass[passNumber].CalcData.Feed_Ret = model.Pass[passNumber].CalcData.fee;
					model.Pass[passNumber].CalcData.Con_Ret = model.Pass[passNumber].CalcData.con;
					// avsp uses stage 0's element Reject, so 99.5 gives 0.005.
					model.Pass[passNumber].CalcData.avsp = 1.0 - _elements[GetModelNumber(model, passNumber, 0)].Reject / 100.0;

					Prod_Conc_ph2(model, passNumber);

					// Zero from Prod_Conc_ph2 means it could not compute a value, so the target
					// feed pH stands in.
					if (model.Pass[passNumber].CalcData.cph2 == 0.0)
					{
						model.Pass[passNumber].CalcData.cph2 = model.Pass[passNumber].CalcData.fph;

					}

					if (model.Pass[passNumber].CalcData.pph2 == 0.0)
					{
						model.Pass[passNumber].CalcData.pph2 = model.Pass[passNumber].CalcData.fph;
					}

					model.Pass[passNumber].CalcData.cph = model.Pass[passNumber].CalcData.cph2;
					model.Pass[passNumber].CalcData.pph = model.Pass[passNumber].CalcData.pph2;

					model.Pass[passNumber].ChemDosage = model.Pass[passNumber].CalcData.dos;

					model.Pass[passNumber].FeedCO2 = model.Pass[passNumber].CalcData.fco2;
					model.Pass[passNumber].SystemFlux = model.Pass[passNumber].CalcData.SystemFlux;

					// Example: dos 10, PProd 14,400 and Recovery 75 give 14,400,000 / (75 *
					// 120091) ≈ 1.6, and 48 per month.
					model.Pass[passNumber].CalcData.dos_daily = model.Pass[passNumber].CalcData.dos * model.Pass[passNumber].CalcData.PProd * 100.0 / (model.Pass[passNumber].Recovery * 120091.0);
					model.Pass[passNumber].CalcData.dos_monthly = model.Pass[passNumber].CalcData.dos_daily * 30.0;
				}
			}

			// This fallback also covers RetStatus values other than 0, 5, 6 and 7, which skip the
			// block above.
			if (model.Pass[passNumber].CalcData.cph2 == 0.0)
			{
				model.Pass[passNumber].CalcData.cph2 = model.Pass[passNumber].CalcData.fph;
			}

			if (model.Pass[passNumber].CalcData.pph2 == 0.0)
			{
				model.Pass[passNumber].CalcData.pph2 = model.Pass[passNumber].CalcData.fph;
			}

			model.Pass[passNumber].CalcData.cph = model.Pass[passNumber].CalcData.cph2;
			model.Pass[passNumber].CalcData.pph = model.Pass[passNumber].CalcData.pph2;

			return new ServiceResult(Result.Success, null);
		}


		/// <summary>
		/// Models a pass with part of its concentrate returned to the feed by running single-pass
		/// calculations twice. The first run, without recirculation, gives a concentrate. Its ions
		/// are mixed into the feed in proportion to fresh feed and RecEnter, and recovery is
		/// lowered to match the larger feed. The second run then uses that mixed feed with flag 1,
		/// so InitIons keeps it. Recovery and RecircFlow are restored at the end so the entered
		/// values survive.
		/// </summary>
		private ServiceResult CalcWithRecirc(ProjectionModel model)
		{
			Double RecF = model.Pass[0].RecircFlow;

			FlowConv(model, 0);

			// Recirc is RecircFlow converted by FlowConv. RecircFlowOriginal keeps it for Dosage's
			// recirculation adjustment.
			Double RecEnter = model.Pass[0].CalcData.Recirc;
			model.Pass[0].CalcData.RecircFlowOriginal = RecEnter;

			Double reco = model.Pass[0].Recovery / 100.0;
			// Zeroed so that the Initialize calls below see no recirculation.
			model.Pass[0].RecircFlow = 0;

			DebugOut(model, 0);

			//InitPressure: Calculate pressure, after setting recirculation flow to 0.
			var result = Initialize(model, 0, 0);
			if (result.Result != Result.Success)
			{
				return result;
			}

			DebugOut(model, 0);

			//SingleIterateWhile: Calculate flow
			result = Calc1Pass(model, 0);
			if (result.Result != Result.Success)
			{
				return result;
			}

			DebugOut(model, 0);

			//Calc1Pass: Single Pass
			model.Pass[0].Recovery = model.Pass[0].CalcData.PProd / (model.Pass[0].CalcData.PProd / reco + RecEnter);
			model.Pass[0].Recovery = model.Pass[0].Recovery * 100.0;

			for (var i = 0; i <= 13; i++)
			{
				// Flow-weighted mix of fresh feed and concentrate. Example: 500 ppm over 19,200
				// with 1800 ppm over 4800 gives 18,240,000 / 24,000 = 760 ppm.
				model.Pass[0].CalcData.t_ion_ppm[i] = ((model.Pass[0].CalcData.t_ion_ppm[i]) * model.Pass[0].CalcData.PProd / reco +
					model.Pass[0].CalcData.ion_ppmc[i] * RecEnter) / (RecEnter + model.Pass[0].CalcData.PProd / reco);
			}

			//InitPressure: Again set recirculation flow to 0 and calculate feed pressure.
			result = Initialize(model, 0, 1);

			if (result.Result != Result.Success)
			{
				return result;
			}

			//iterate: Again call flow calculation procedure
			result = Calc1Pass(model, 0);
			if (result.Result != Result.Success)
			{
				return result;
			}

			// Restores the entered recovery and recirculation flow after the second run used the
			// adjusted ones.
			model.Pass[0].Recovery = reco * 100.0;
			model.Pass[0].RecircFlow = RecF;

			model.bCalc = true;

			return new ServiceResult(Result.Success, null);
		}

		/// <summary>
		/// Solves two passes in series, where pass 1 treats pass 0's permeate and pass 1's
		/// concentrate returns to pass 0's feed. The first two runs give a starting point without
		/// the return stream. The loop then alternates a blended pass 0 (flag 3) with a fresh pass
		/// 1 (flag 2) until the blended feed TDS settles.
		/// </summary>
		private ServiceResult Calc2Pass(ProjectionModel model)
		{
			Boolean ok = true;
			Double tdsSum = 0.0;
			// Starting at 1.0 makes the first relative change large for any feed TDS far from 1,
			// so the loop normally runs at least two rounds.
			Double previousTdsSum = 1.0;

			//2nd Pass inlet condition should be adjusted by 1st pass
			//Calculate first Pass
			model.Pass[0].RecircFlow = 0;
			var result = Initialize(model, 0, 0);
			if (result.Result != Result.Success)
			{
				return result;
			}

			result = Calc1Pass(model, 0);
			if (result.Result != Result.Success)
			{
				return result;
			}

			//Calculate 2ND Pass
			result = Initialize(model, 1, 2);
			if (result.Result != Result.Success)
			{
				return result;
			}

			result = Calc1Pass(model, 1);
			if (result.Result != Result.Success)
			{
				return result;
			}

			//Matching Procedure
			while (ok)
			{
				//Calc As If Single 1st Pass
				result = Initialize(model, 0, 3);
				if (result.Result != Result.Success)
				{
					return result;
				}

				result = Calc1Pass(model, 0);
				if (result.Result != Result.Success)
				{
					return result;
				}

				tdsSum = 0.0;

				// The blended feed TDS, summed from ion_ppmf, is what convergence is judged on.
				// The loop has no round limit and ends only when this sum changes by less than 2%
				// or when a call fails.
				for (var i = 0; i <= 13; i++)
				{
					tdsSum += model.Pass[0].CalcData.ion_ppmf[i];
				}

				//Initialization
				if (Math.Abs(tdsSum - previousTdsSum) / previousTdsSum < 0.02)
				{
					// Once converged, pass 1 and then pass 0 are solved once more so both reflect
					// the final blend. ok false ends the loop after this round.
					ok = false;

					result = Initialize(model, 1, 2);

					if (result.Result != Result.Success)
					{
						return result;
					}

					result = Calc1Pass(model, 1);

					if (result.Result != Result.Success)
					{
						return result;
					}

					result = Initialize(model, 0, 3);
					if (result.Result != Result.Success)
					{
						return result;
					}

					result = Calc1Pass(model, 0);
					if (result.Result != Result.Success)
					{
						return result;
					}
				}

				//Recalc 2ND Pass
				if (ok)
				{
					// Not converged: remember this round's sum and refresh pass 1 from the new
					// pass-0 permeate before the next blended pass 0.
					previousTdsSum = tdsSum;
					result = Initialize(model, 1, 2);

					if (result.Result != Result.Success)
					{
						return result;
					}

					result = Calc1Pass(model, 1);
					if (result.Result != Result.Success)
					{
						return result;
					}
				}
			}

			// Example: pass 0 product 100 and pass 1 product 80 give RecircFlow 20, the same
			// return flow InitIons flag 3 blended in.
			model.Pass[0].RecircFlow = model.Pass[0].ProductFlow - model.Pass[1].ProductFlow;

			return new ServiceResult(Result.Success, null);
		}

		/// <summary>
		/// Finds the feed pressure that yields PProd by bisection between press_l and press_h. Each
		/// round walks every stage and element, solving each element with Iterate_While and
		/// accumulating permeate and salt passage. A round converges when the total permeate
		/// matches; otherwise the bracket is halved toward the right side. A nonzero RetStatus from
		/// Iterate_While aborts, and running out of rounds sets RetStatus 7.
		/// </summary>
		private void Iterate(ProjectionModel model, int passNumber)
		{
			Boolean ok = false;
			Int32 k;

			Double convFactorPressure;
			Double convFactorFlow;
			Double convFactorFlux;

			// Factors for per-element outputs only; the internal calculation keeps the same units
			// either way.
			if (model.Pass[0].UnitType == "imperial")
			{
				convFactorPressure = 1.0;
				convFactorFlow = 1.0;
				convFactorFlux = 1.0;
			}
			else
			{
				convFactorPressure = _PSItoBAR;
				convFactorFlow = _GPMtoM3;
				convFactorFlux = _GFDtoLMH;
			}

			// Up to 42 rounds. Each starts the feed pressure at the middle of the press_l..press_h
			// bracket.
			for (k = 1; k <= 42; k++)
			{
				ok = false;

				model.Pass[passNumber].CalcData.flow_f = model.Pass[passNumber].CalcData.PProd / (1440.0 * model.Pass[passNumber].CalcData.Rec);
				// flow_pt starts as an even share of PProd over el_tot elements and serves as the
				// first element's permeate guess.
				model.Pass[passNumber].CalcData.flow_pt = model.Pass[passNumber].CalcData.PProd / (1440.0 * model.Pass[passNumber].CalcData.el_tot);
				model.Pass[passNumber].CalcData.pressf = (model.Pass[passNumber].CalcData.press_l + model.Pass[passNumber].CalcData.press_h) / 2.0;
				model.Pass[passNumber].CalcData.press_feed[0] = model.Pass[passNumber].CalcData.pressf;
				model.Pass[passNumber].CalcData.flow_feed[0] = model.Pass[passNumber].CalcData.flow_f;

				model.Pass[passNumber].CalcData.p_prod = 0.0;
				model.Pass[passNumber].CalcData.p_salp = 0.0;

				for (var i = 0; i <= 13; i++)
				{
					// Permeate ions start from a log-mean guess: recint 0.5 gives ln(2) / 0.5 ≈
					// 1.386 times the ion's passage. ion_ppmc starts at the feed, and scp and scpk
					// are cleared so each round accumulates from zero.
					model.Pass[passNumber].CalcData.ion_ppmp[i] = (1.0 - model.Pass[passNumber].CalcData.Rej_Ions[i]) * model.Pass[passNumber].CalcData.t_ion_ppm[i] * (Math.Log(1.0 / (1.0 - model.Pass[passNumber].CalcData.recint)) / model.Pass[passNumber].CalcData.recint);
					model.Pass[passNumber].CalcData.ion_ppmb[i] = (model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.feedflow - model.Pass[passNumber].CalcData.ion_ppmp[i] * model.Pass[passNumber].CalcData.PProd) / (model.Pass[passNumber].CalcData.feedflow - model.Pass[passNumber].CalcData.PProd);
					model.Pass[passNumber].CalcData.ion_ppmc[i] = model.Pass[passNumber].CalcData.t_ion_ppm[i];
					model.Pass[passNumber].CalcData.scp[i] = 0.0;
					model.Pass[passNumber].CalcData.scpk[i] = 0.0;
				}

				Osm_p(model.Pass[passNumber].CalcData.ion_ppmc, model.Pass[passNumber].CalcData.ftemp,
					val =>
					{
						model.Pass[passNumber].CalcData.osm_c = val;
					},
					model.Pass[passNumber].CalcData.Ion_Data);

				// Warnings are recomputed every round, so only the final round's flags reach
				// Calc1Pass and Dosage.
				model.Pass[passNumber].CalcData.BetaWarning = 0;
				model.Pass[passNumber].CalcData.PnetiWarning = 0;

				for (var i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
				{
					model.Pass[passNumber].CalcData.b_salp[i] = 0.0;
					model.Pass[passNumber].CalcData.sumfp = 0.0;
					model.Pass[passNumber].CalcData.flow_ft = model.Pass[passNumber].CalcData.flow_f / model.Pass[passNumber].CalcData.Tube[i];
					model.Pass[passNumber].CalcData.rec_l = 0.0;
					// The first recovery bracket for a stage is 0 to twice an even share, using
					// stage 0's element count. Rec 0.75 over two stages of 6 elements gives 0.125.
					model.Pass[passNumber].CalcData.rec_h = 2.0 * model.Pass[passNumber].CalcData.Rec / (model.Pass[passNumber].CalcData.nbanks * model.Pass[passNumber].CalcData.El_tu[0]);

					for (var j = 1; j <= model.Pass[passNumber].CalcData.El_tu[i]; j++)
					{
						// A false return with RetStatus set (dead end at low pressure or timeout)
						// aborts Iterate. Otherwise a dead end marks the round through ok, so its
						// convergence test is skipped and the pressures Iterate_While lowered
						// carry into the next round.
						if (!Iterate_While(model, passNumber, k, i))
						{
							if (model.Pass[passNumber].CalcData.RetStatus != 0)
							{
								return;
							}

							ok = true;

							break;
						}

						if (ok)
						{
							break;
						}

						// Per-element results are stored in output units; the pressure, flow and
						// flux factors are 1 for imperial.
						model.Pass[passNumber].CalcData.pnetiElem[i, j] = convFactorPressure * model.Pass[passNumber].CalcData.pneti;
						model.Pass[passNumber].CalcData.betaElem[i, j] = model.Pass[passNumber].CalcData.beta[i];
						model.Pass[passNumber].CalcData.flowElem[i, j] = convFactorFlow * model.Pass[passNumber].CalcData.flow_pt;
						model.Pass[passNumber].CalcData.fluxElem[i, j] = convFactorFlux * model.Pass[passNumber].CalcData.flow_pt * 1440.0 / model.Pass[passNumber].CalcData.area[i];

						for (var n = 0; n <= 13; n++)
						{
							model.Pass[passNumber].CalcData.tdsElem[i, j] = 0.0;
						}

						// tdsElem is the element's permeate TDS, the sum of its 14 permeate ions.
						for (var n = 0; n <= 13; n++)
						{
							model.Pass[passNumber].CalcData.tdsElem[i, j] = model.Pass[passNumber].CalcData.tdsElem[i, j] + model.Pass[passNumber].CalcData.ion_ppmp[n];
						}

						// Moving to the next element: the tube's feed loses this element's
						// permeate, stage permeate and salt passage grow by it times the tube
						// count, and the feed pressure drops by deltap.
						model.Pass[passNumber].CalcData.flow_ft = model.Pass[passNumber].CalcData.flow_ft - model.Pass[passNumber].CalcData.flow_pt;
						model.Pass[passNumber].CalcData.sumfp = model.Pass[passNumber].CalcData.sumfp + model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.Tube[i];

						for (var n = 0; n <= 13; n++)
						{
							model.Pass[passNumber].CalcData.scpk[n] = model.Pass[passNumber].CalcData.scpk[n] + model.Pass[passNumber].CalcData.ion_ppmp[n] * model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.Tube[i];
						}

						model.Pass[passNumber].CalcData.pressf = model.Pass[passNumber].CalcData.pressf - model.Pass[passNumber].CalcData.deltap;
					}

					// press_feed[i + 1] is the stage's exit pressure. A fixed 3 is then taken off
					// before the next stage.
					model.Pass[passNumber].CalcData.press_feed[i + 1] = model.Pass[passNumber].CalcData.pressf;
					model.Pass[passNumber].CalcData.pressf = model.Pass[passNumber].CalcData.pressf - 3.0;

					model.Pass[passNumber].CalcData.b_prod[i] = model.Pass[passNumber].CalcData.sumfp;
					model.Pass[passNumber].CalcData.p_prod = model.Pass[passNumber].CalcData.p_prod + model.Pass[passNumber].CalcData.b_prod[i];
					// The stage's concentrate flow becomes the next stage's feed flow.
					model.Pass[passNumber].CalcData.flow_f = model.Pass[passNumber].CalcData.flow_ft * model.Pass[passNumber].CalcData.Tube[i];
					model.Pass[passNumber].CalcData.flow_feed[i + 1] = model.Pass[passNumber].CalcData.flow_f;

					// Stage salt passage scpk is folded into the pass total scp and into the
					// stage's b_salp, then cleared for the next stage.
					for (var j = 0; j <= 14; j++)
					{
						model.Pass[passNumber].CalcData.scp[j] = model.Pass[passNumber].CalcData.scp[j] + model.Pass[passNumber].CalcData.scpk[j];
						model.Pass[passNumber].CalcData.b_salp[i] = model.Pass[passNumber].CalcData.b_salp[i] + model.Pass[passNumber].CalcData.scpk[j];
						model.Pass[passNumber].CalcData.scpk[j] = 0.0;
					}

					// Con_bal adjusts scp toward equal cation and anion equivalents after every
					// stage, and recomputes ion_ppmc to match.
					Con_bal(model, passNumber);
				}

				if (!ok)
				{
					// Converged when total permeate is within 0.5% of the target and concentrate
					// flow stays positive: PProd 14,400 and p_prod 9.97 give 43.2 / 14,400 = 0.3%.
					// Stage permeates are then scaled to sum exactly to the target, and the stage
					// feed flows are rebuilt from them.
					if (Math.Abs(model.Pass[passNumber].CalcData.PProd - 1440.0 * model.Pass[passNumber].CalcData.p_prod) / model.Pass[passNumber].CalcData.PProd <= 0.005 &&
						model.Pass[passNumber].CalcData.flow_f > 0.0)
					{
						model.Pass[passNumber].CalcData.flow_feed[0] = model.Pass[passNumber].CalcData.PProd / (1440.0 * model.Pass[passNumber].CalcData.Rec);

						for (var i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
						{
							model.Pass[passNumber].CalcData.b_prod[i] = model.Pass[passNumber].CalcData.b_prod[i] * model.Pass[passNumber].CalcData.PProd / (1440.0 * model.Pass[passNumber].CalcData.p_prod);
							model.Pass[passNumber].CalcData.flow_feed[i + 1] = model.Pass[passNumber].CalcData.flow_feed[i] - model.Pass[passNumber].CalcData.b_prod[i];
						}

						break;
					}
					else if ((model.Pass[passNumber].CalcData.press_h - model.Pass[passNumber].CalcData.press_l) / model.Pass[passNumber].CalcData.press_h < 0.001)
					{
						// A bracket narrower than 0.1% of press_h is widened to 0.8 press_l .. 1.2
						// press_h so the bisection can move again.
						model.Pass[passNumber].CalcData.press_h = 1.2 * model.Pass[passNumber].CalcData.press_h;
						model.Pass[passNumber].CalcData.press_l = 0.8 * model.Pass[passNumber].CalcData.press_l;
					}

					// Too much permeate lowers press_h to the midpoint; too little raises press_l.
					// Example: a 100..300 bracket with excess permeate becomes 100..200.
					if (model.Pass[passNumber].CalcData.PProd / 1440.0 < model.Pass[passNumber].CalcData.p_prod)
					{
						model.Pass[passNumber].CalcData.press_h = 0.5 * (model.Pass[passNumber].CalcData.press_h + model.Pass[passNumber].CalcData.press_l);
					}
					else
					{
						model.Pass[passNumber].CalcData.press_l = 0.5 * (model.Pass[passNumber].CalcData.press_h + model.Pass[passNumber].CalcData.press_l);
					}
				}
			}

			// k reaches 43 only when no round hit the convergence break.
			if (k > 42)
			{
				model.Pass[passNumber].CalcData.RetStatus = 7;
			}
		}

		/// <summary>
		/// Inner bisection on one element's recovery. Iterate passes its stage i as stageIndex, and
		/// iteration is not read. rec_av is halved between rec_l and rec_h until the
		/// recovery implied by the computed permeate, flow_pt / flow_ft, agrees with rec_av within
		/// 5%. Only then are beta, ion passage and the concentrate updated. It returns false on a
		/// dead end or on timeout.
		/// </summary>
		private Boolean Iterate_While(ProjectionModel model, Int32 passNumber, Int32 iteration, Int32 stageIndex)
		{
			Boolean bok = true;
			Boolean bok2 = true;
			// Starts the clock for Settings.IterationTimeoutSeconds, which is checked at the end
			// of every loop round.
			DateTime timeStamp = DateTime.Now;

			while (bok2)
			{
				model.Pass[passNumber].CalcData.rec_av = (model.Pass[passNumber].CalcData.rec_l + model.Pass[passNumber].CalcData.rec_h) / 2.0;
				// flow_b estimates the element's concentrate from the current flow_pt. That is the
				// previous element's permeate, or Iterate's even-share guess for the first
				// element.
				model.Pass[passNumber].CalcData.flow_b = model.Pass[passNumber].CalcData.flow_ft - model.Pass[passNumber].CalcData.flow_pt;
				model.Pass[passNumber].CalcData.flow_bav = (model.Pass[passNumber].CalcData.flow_ft + model.Pass[passNumber].CalcData.flow_b) / 2.0;

				//Dead End Stage
				if (model.Pass[passNumber].CalcData.flow_bav < 0.1)
				{
					// Average concentrate below 0.1 is a dead end: press_l drops 5% and press_h
					// moves to the new midpoint. bok is cleared so the call returns false, but the
					// loop keeps running until the recovery matches or time runs out.
					model.Pass[passNumber].CalcData.press_l = 0.95 * model.Pass[passNumber].CalcData.press_l;
					model.Pass[passNumber].CalcData.press_h = 0.5 * (model.Pass[passNumber].CalcData.press_h + model.Pass[passNumber].CalcData.press_l);
					//SB: revision of dead end error
					if (model.Pass[passNumber].CalcData.press_l < 3.0)
					{
						model.Pass[passNumber].CalcData.RetStatus = 5;
					}

					bok = false;
				}

				// deltap is the element's pressure drop, pcoef * flow_bav^pExp. Half of it is
				// charged against pneti.
				model.Pass[passNumber].CalcData.deltap = model.Pass[passNumber].CalcData.pcoef[stageIndex] *
					Math.Pow(model.Pass[passNumber].CalcData.flow_bav, model.Pass[passNumber].CalcData.pExp[stageIndex]);

				// Example: pressf 200, deltap 10, osm_c 10, rec_av 0.1 and no permeate or boost
				// pressure give 200 - 5 - 10 * (1 + 1.111) / 2 ≈ 184.4.
				model.Pass[passNumber].CalcData.pneti = model.Pass[passNumber].CalcData.pressf - 0.5 * model.Pass[passNumber].CalcData.deltap -
					model.Pass[passNumber].CalcData.osm_c * (1.0 + 1.0 / (1.0 - model.Pass[passNumber].CalcData.rec_av)) / 2.0 -
					model.Pass[passNumber].CalcData.Ppress[stageIndex] + model.Pass[passNumber].CalcData.BoostPress[stageIndex];

				//SB: Revision of low ndp error
				if (model.Pass[passNumber].CalcData.pneti < 1.0)
				{
					// The 0.1 floor keeps flow_pt positive. Calc1Pass still fails or flags low
					// values through pnetiElem.
					model.Pass[passNumber].CalcData.pneti = 0.1;
				}

				model.Pass[passNumber].CalcData.flow_pt = model.Pass[passNumber].CalcData.afact[stageIndex] * model.Pass[passNumber].CalcData.pneti * model.Pass[passNumber].CalcData.area[stageIndex] * 0.00001;

				// Relative gap between the assumed and implied recovery. Example: rec_av 0.10 and
				// an implied 0.12 give 0.04 / 0.22 ≈ 0.18, above 0.05, so the bracket becomes
				// 0.10..0.12 and the loop repeats.
				if (2.0 * Math.Abs(model.Pass[passNumber].CalcData.rec_av - model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft) /
					(model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft + model.Pass[passNumber].CalcData.rec_av) > 0.05)
				{
					if (model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft > model.Pass[passNumber].CalcData.rec_av)
					{
						model.Pass[passNumber].CalcData.rec_l = model.Pass[passNumber].CalcData.rec_av;
						model.Pass[passNumber].CalcData.rec_h = model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft;
					}
					else
					{
						model.Pass[passNumber].CalcData.rec_h = model.Pass[passNumber].CalcData.rec_av;
						model.Pass[passNumber].CalcData.rec_l = model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft;
					}
				}
				else
				{
					String modelNumber = GetModelNumber(model, passNumber, stageIndex);

					// Substring(1, 1) reads the second character of Model, so a Model shorter than
					// two characters throws.
					if (_elements[modelNumber].Model.Substring(1, 1) == "6") // 60 type element a value
					{
						model.Pass[passNumber].CalcData.beta[stageIndex] = Math.Exp(_bexp60 * (model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_bav));
					}
					else // normal
					{
						model.Pass[passNumber].CalcData.beta[stageIndex] = Math.Exp(_bexp40 * (model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_bav));
					}

					// TS-80 element
					if (model.Pass[passNumber].CalcData.col[stageIndex] == 2)
					{
						model.Pass[passNumber].CalcData.tdsc = Osm_p(model.Pass[passNumber].CalcData.ion_ppmc, model.Pass[passNumber].CalcData.ftemp,
							val =>
							{
								model.Pass[passNumber].CalcData.osmb = val;
							},
							model.Pass[passNumber].CalcData.Ion_Data);

						model.Pass[passNumber].CalcData.tdsf = Osm_p(model.Pass[passNumber].CalcData.t_ion_ppm, model.Pass[passNumber].CalcData.ftemp,
							val =>
							{
								model.Pass[passNumber].CalcData.osma = val;
							},
							model.Pass[passNumber].CalcData.Ion_Data);
					}

					//Permeate and concentrate ion concentrations
					for (var i = 0; i <= 13; i++)
					{
						switch (model.Pass[passNumber].CalcData.col[stageIndex])
						{
							case 1:
								model.Pass[passNumber].CalcData.ion_ppmp[i] = model.Pass[passNumber].CalcData.ion_ppmc[i] *
									(1.0 - Math.Pow(1.0 - model.Pass[passNumber].CalcData.rec_av, model.Pass[passNumber].CalcData.Ion_Data[i].SB_Type * model.Pass[passNumber].CalcData.rej[stageIndex])) /
									(model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.rec_av);
								break;
							case 2:
								model.Pass[passNumber].CalcData.ion_ppmp[i] = model.Pass[passNumber].CalcData.ion_ppmc[i] *
									(1.0 - Math.Pow(1.0 - model.Pass[passNumber].CalcData.rec_av, model.Pass[passNumber].CalcData.Ion_Data[i].A153_TS80_Type * model.Pass[passNumber].CalcData.rej[stageIndex])) /
									(model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.rec_av);
								break;
							case 3:
								model.Pass[passNumber].CalcData.ion_ppmp[i] = model.Pass[passNumber].CalcData.ion_ppmc[i] *
									(1.0 - Math.Pow(1.0 - model.Pass[passNumber].CalcData.rec_av, model.Pass[passNumber].CalcData.Ion_Data[i].A152_ACM1_Type * model.Pass[passNumber].CalcData.rej[stageIndex])) /
									(model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.rec_av);
								break;
							default:
								model.Pass[passNumber].CalcData.ion_ppmp[i] = model.Pass[passNumber].CalcData.ion_ppmc[i] *
									(1.0 - Math.Pow(1.0 - model.Pass[passNumber].CalcData.rec_av, model.Pass[passNumber].CalcData.Ion_Data[i].Other_Type * model.Pass[passNumber].CalcData.rej[stageIndex])) /
									(model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.rec_av);
								break;
						}

						// Concentrate mass balance: feed salt minus the salt passed in earlier
						// stages (scp), in earlier elements of this stage (scpk) and in this
						// element, divided by this element's concentrate flow times the tube
						// count.
						model.Pass[passNumber].CalcData.ion_ppmc[i] = (model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.flow_feed[0] - model.Pass[passNumber].CalcData.scp[i] - model.Pass[passNumber].CalcData.scpk[i] -
							model.Pass[passNumber].CalcData.ion_ppmp[i] * model.Pass[passNumber].CalcData.flow_pt * model.Pass[passNumber].CalcData.Tube[stageIndex]) / ((model.Pass[passNumber].CalcData.flow_ft - model.Pass[passNumber].CalcData.flow_pt) * model.Pass[passNumber].CalcData.Tube[stageIndex]);
					}

					//cali CP
					Osm_p(model.Pass[passNumber].CalcData.ion_ppmc, model.Pass[passNumber].CalcData.ftemp,
						val =>
						{
							model.Pass[passNumber].CalcData.osm_c = val;
						},
						model.Pass[passNumber].CalcData.Ion_Data);
						
					// osm_c now reflects the new concentrate, so the next element sees its higher
					// osmotic pressure. The next bracket spans 0.5 to 1.5 times this element's
					// recovery, so 0.1 gives 0.05..0.15.
					model.Pass[passNumber].CalcData.rec_l = 0.5 * model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft;
					model.Pass[passNumber].CalcData.rec_h = 1.5 * model.Pass[passNumber].CalcData.flow_pt / model.Pass[passNumber].CalcData.flow_ft;

					bok2 = false;
				}

				// The timeout sets RetStatus 6 and returns false, even when this round converged.
				if ((DateTime.Now - timeStamp).TotalSeconds > _settingsService.Settings.IterationTimeoutSeconds)
				{
					bok2 = false;
					bok = false;
					model.Pass[passNumber].CalcData.RetStatus = 6;
				}
			}

			return bok;
		}

		/// <summary>
		/// Writes per-stage results to StageData in output units and returns 0, or 9 for a negative
		/// value. Negative flux, feed pressure, feed or concentrate flow, or salinity return 9 at
		/// once, after the value is already stored. Negative concentrate pressure or beta only set
		/// status 9 and the loop continues. fee keeps stage 0's feed pressure, and con ends as the
		/// last stage's concentrate pressure.
		/// </summary>
		private Int32 Prepare_Passes(ProjectionModel model, Int32 passNumber)
		{
			var status = 0;

			Double averageFlux = 0.0;
			Double feedPressure = 0.0;
			Double concPressure = 0.0;
			Double feedFlow = 0.0;
			Double concFlow = 0.0;
			Double betaLast = 0.0;
			Double salinity = 0.0;
			Double productTds = 0.0;

			Double convFactorPressure;
			Double convFactorFlow;
			Double convFactorFlux;

			if (model.Pass[0].UnitType == "imperial")
			{
				convFactorPressure = 1.0;
				convFactorFlow = 1.0;
				convFactorFlux = 1.0;
			}
			else
			{
				convFactorPressure = _PSItoBAR;
				convFactorFlow = _GPMtoM3;
				convFactorFlux = _GFDtoLMH;
			}

			//Calculate Average System Flux
			for (var i = 0; i <= 13; i++)
			{
				productTds = productTds + 1440.0 * model.Pass[passNumber].CalcData.scp[i] / model.Pass[passNumber].CalcData.PProd;
			}

			// SystemFlux is the whole pass's PProd spread over TotalArea, times the flux factor.
			model.Pass[passNumber].CalcData.SystemFlux = model.Pass[passNumber].CalcData.PProd * convFactorFlux / model.Pass[passNumber].CalcData.TotalArea;

			for (var i = 0; i <= model.Pass[passNumber].CalcData.nbanks - 1; i++)
			{
				// Example: b_prod 20 over 12 elements of area 400 gives 20 / 4800 * 1440 = 6
				// before conversion.
				averageFlux = model.Pass[passNumber].CalcData.b_prod[i] / (model.Pass[passNumber].CalcData.el_bank[i] * _elements[GetModelNumber(model, passNumber, i)].area) * 1440.0;
				model.Pass[passNumber].StageData[i].AverageFlux = convFactorFlux * averageFlux;

				if (averageFlux < 0.0)
				{
					return 9;
				}

				// Boost pressures of the current stage and earlier stages are added to press_feed,
				// so i == 2 adds stages 1 and 2. For pass 0, stage 0's boost is 0 (InitData).
				if (i < 2)
				{
					feedPressure = model.Pass[passNumber].CalcData.press_feed[i] + model.Pass[passNumber].CalcData.BoostPress[i];
				}
				else if (i == 2)
				{
					feedPressure = model.Pass[passNumber].CalcData.press_feed[i] + model.Pass[passNumber].CalcData.BoostPress[i] + model.Pass[passNumber].CalcData.BoostPress[i - 1];
				}
				else if (i == 3)
				{
					feedPressure = model.Pass[passNumber].CalcData.press_feed[i] + model.Pass[passNumber].CalcData.BoostPress[i] + model.Pass[passNumber].CalcData.BoostPress[i - 1] + model.Pass[passNumber].CalcData.BoostPress[i - 2];
				}

				if (i == 0)
				{
					model.Pass[passNumber].CalcData.fee = feedPressure;
				}

				model.Pass[passNumber].StageData[i].FeedPressure = convFactorPressure * feedPressure;

				if (feedPressure < 0.0)
				{
					return 9;
				}

				if (i < 2)
				{
					concPressure = model.Pass[passNumber].CalcData.press_feed[i + 1] + model.Pass[passNumber].CalcData.BoostPress[i];
				}
				else if (i == 2)
				{
					concPressure = model.Pass[passNumber].CalcData.press_feed[i + 1] + model.Pass[passNumber].CalcData.BoostPress[i] + model.Pass[passNumber].CalcData.BoostPress[i - 1];
				}
				else if (i == 3)
				{
					concPressure = model.Pass[passNumber].CalcData.press_feed[i + 1] + model.Pass[passNumber].CalcData.BoostPress[i] + model.Pass[passNumber].CalcData.BoostPress[i - 1] + model.Pass[passNumber].CalcData.BoostPress[i - 2];
				}

				model.Pass[passNumber].StageData[i].ConcentratedPressure = convFactorPressure * concPressure;
				model.Pass[passNumber].CalcData.con = concPressure;

				if (concPressure < 0.0)
				{
					status = 9;
				}

				feedFlow = model.Pass[passNumber].CalcData.flow_feed[i];
				model.Pass[passNumber].StageData[i].FeedFlow = convFactorFlow * feedFlow;

				if (feedFlow < 0.0)
				{
					return 9;
				}

				concFlow = model.Pass[passNumber].CalcData.flow_feed[i + 1];
				model.Pass[passNumber].StageData[i].ConcentratedFlow = convFactorFlow * concFlow;

				if (concFlow < 0.0)
				{
					return 9;
				}

				betaLast = model.Pass[passNumber].CalcData.beta[i];
				model.Pass[passNumber].StageData[i].BetaLastElement = betaLast;

				if (betaLast < 0.0)
				{
					status = 9;
				}

				// Salinity is the stage's salt passage b_salp over its permeate b_prod.
				salinity = model.Pass[passNumber].CalcData.b_salp[i] / model.Pass[passNumber].CalcData.b_prod[i];
				model.Pass[passNumber].StageData[i].ProductSalinity = salinity;

				if (salinity < 0.0)
				{
					return 9;
				}
			}

			return status;
		}

		/// <summary>
		/// Estimates permeate pH pph2 and concentrate pH cph2 from bicarbonate and feed CO2. Each
		/// log needs positive concentrate bicarbonate, bicarbonate passage and fco2; otherwise both
		/// are 0 and Calc1Pass falls back to fph.
		/// </summary>
		private void Prod_Conc_ph2(ProjectionModel model, Int32 passNumber)
		{
			if (model.Pass[passNumber].CalcData.ion_ppmc[8] > 0.0 && model.Pass[passNumber].CalcData.scp[8] > 0.0 && model.Pass[passNumber].CalcData.fco2 > 0.0)
			{
				// At or below pH 8.3, or with little carbonate (ratio under 0.015), both pHs use
				// the bicarbonate-to-CO2 form. Example: concentrate bicarbonate 500 and fco2 41
				// give 6.3 + log10(10) = 7.3.
				if (model.Pass[passNumber].CalcData.fph <= 8.3 || model.Pass[passNumber].CalcData.ion_ppmc[7] / model.Pass[passNumber].CalcData.ion_ppmc[8] < 0.015)
				{
					model.Pass[passNumber].CalcData.pph2 = 6.30 + Math.Log10(1180.8 * model.Pass[passNumber].CalcData.scp[8] / model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.fco2);
					model.Pass[passNumber].CalcData.cph2 = 6.30 + Math.Log10(0.82 * model.Pass[passNumber].CalcData.ion_ppmc[8] / model.Pass[passNumber].CalcData.fco2);
				}
				else if (model.Pass[passNumber].CalcData.fph > 8.3 && model.Pass[passNumber].CalcData.ion_ppmc[7] > 0.0)
				{
					// Above pH 8.3 with carbonate present, only the concentrate switches to the
					// carbonate-to-bicarbonate form; the permeate formula stays the same.
					model.Pass[passNumber].CalcData.pph2 = 6.30 + Math.Log10(1180.8 * model.Pass[passNumber].CalcData.scp[8] / model.Pass[passNumber].CalcData.PProd / model.Pass[passNumber].CalcData.fco2);
					model.Pass[passNumber].CalcData.cph2 = 9.96 + Math.Log10(1.67 * model.Pass[passNumber].CalcData.ion_ppmc[7] / (0.82 * model.Pass[passNumber].CalcData.ion_ppmc[8]));
				}
				else
				{
					model.Pass[passNumber].CalcData.pph2 = 0.0;
					model.Pass[passNumber].CalcData.cph2 = 0.0;
				}
			}
			else
			{
				model.Pass[passNumber].CalcData.pph2 = 0.0;
				model.Pass[passNumber].CalcData.cph2 = 0.0;
			}
		}

		/// <summary>
		/// Rebalances the accumulated salt passage scp so that cation and anion equivalents match
		/// within 2%. Ion charge sign comes from Ion_Data Valency, where zero counts as an anion.
		/// The correction loops treat slots 0 to 6 as cations and slots 7 to 13 as anions, and each
		/// slot shares the correction in proportion to its equivalents.
		/// </summary>
		private void Con_bal(ProjectionModel model, Int32 passNumber)
		{
			Double cations = 0.0;
			Double anions = 0.0;

			Double[] equivalents = new Double[14];

			for (var i = 0; i <= 13; i++)
			{
				equivalents[i] = Math.Abs(model.Pass[passNumber].CalcData.scp[i] * model.Pass[passNumber].CalcData.Ion_Data[i].Valency / model.Pass[passNumber].CalcData.Ion_Data[i].Weight);

				if (model.Pass[passNumber].CalcData.Ion_Data[i].Valency > 0)
				{
					cations += equivalents[i];
				}
				else
				{
					anions += equivalents[i];
				}
			}

			// Example: cations 1.1 and anions 0.9 give 2 * 0.2 / 2.0 = 0.2, above 0.02; cations
			// then lose 0.1 equivalents in total and anions gain 0.1, so both become 1.0. If both
			// sums are zero the ratio is NaN, the test is false and nothing changes.
			if (Math.Abs(2.0 * (cations - anions)) / (cations + anions) > 0.02)
			{
				for (var i = 0; i <= 6; i++)
				{
					model.Pass[passNumber].CalcData.scp[i] = model.Pass[passNumber].CalcData.scp[i] - 0.5 * (cations - anions) * equivalents[i] / cations * model.Pass[passNumber].CalcData.Ion_Data[i].Weight / model.Pass[passNumber].CalcData.Ion_Data[i].Valency;

					// Each adjusted passage is clamped between zero and the feed amount t_ion_ppm
					// * p_prod.
					if (model.Pass[passNumber].CalcData.scp[i] < 0.0)
					{
						model.Pass[passNumber].CalcData.scp[i] = 0.0;
					}

					if (model.Pass[passNumber].CalcData.scp[i] > model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.p_prod)
					{
						model.Pass[passNumber].CalcData.scp[i] = model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.p_prod;
					}

					// The concentrate is recomputed by mass balance from the adjusted passage, so
					// ion_ppmc stays consistent with scp.
					model.Pass[passNumber].CalcData.ion_ppmc[i] = (model.Pass[passNumber].CalcData.t_ion_ppm[i] * (model.Pass[passNumber].CalcData.p_prod + model.Pass[passNumber].CalcData.flow_f) - model.Pass[passNumber].CalcData.scp[i]) / model.Pass[passNumber].CalcData.flow_f;
				}

				for (var i = 7; i <= 13; i++)
				{
					model.Pass[passNumber].CalcData.scp[i] = model.Pass[passNumber].CalcData.scp[i] - 0.5 * (cations - anions) * equivalents[i] / anions * model.Pass[passNumber].CalcData.Ion_Data[i].Weight / model.Pass[passNumber].CalcData.Ion_Data[i].Valency;

					if (model.Pass[passNumber].CalcData.scp[i] < 0.0)
					{
						model.Pass[passNumber].CalcData.scp[i] = 0.0;
					}

					if (model.Pass[passNumber].CalcData.scp[i] > model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.p_prod)
					{
						model.Pass[passNumber].CalcData.scp[i] = model.Pass[passNumber].CalcData.t_ion_ppm[i] * model.Pass[passNumber].CalcData.p_prod;
					}

					model.Pass[passNumber].CalcData.ion_ppmc[i] = (model.Pass[passNumber].CalcData.t_ion_ppm[i] * (model.Pass[passNumber].CalcData.p_prod + model.Pass[passNumber].CalcData.flow_f) - model.Pass[passNumber].CalcData.scp[i]) / model.Pass[passNumber].CalcData.flow_f;
				}
			}
		}

		/// <summary>
		/// dosageText and chemicalUsageText are replaced on each call, passWarnings is appended to,
		/// and Satindex receives model.LSI.
		/// </summary>
		private void Dosage(ProjectionModel model,
		                    Int32 passNumber,
							ref String dosageText,
							ref String warnings,
							ref String passWarnings,
							ref String chemicalUsageText,
							Double Satindex,
							Double CaSulfateSat,
							Double CaFluorideSat,
							Double StronSulfateSat,
							Double BariumSulfateSat,
							Double SilicaSat,
							ref String sScalant,
							ref Double scalantDose,
							ref Double scalantVolume,
							ref Double scalantPermeateVolume,
							ref Double scalantDailyUsage,
							ref Double scalantMonthlyUsage)
		{
			String series;

			Double antiscalantRate = 0.0, antiscalantVolume = 0.0, permeateVolume = 0.0;

			Double Cva1, Cva2, dilution, dailyUsage, monthlyUsage;

			const String strHSD = "8500";
			Double Ql;

			String[] Warn = new String[20];
			Boolean[] Warn2 = new Boolean[20];

			Boolean exceeded = false;

			//Warnings
			Warn[0] = "*** WARNING *** CaCO3 solubility exceeded, add scale inhibitor";
			Warn[1] = "*** WARNING *** Maximum LSI exceeded, lower feed pH or decrease recovery.";
			Warn[2] = "*** WARNING *** CaSO4 solubility exceeded, add scale inhibitor";
			Warn[3] = "*** WARNING *** Maximum CaSO4 saturation exceeded, decrease recovery.";
			Warn[4] = "*** WARNING *** SrSO4 solubility exceeded, add scale inhibitor";
			Warn[5] = "*** WARNING *** Maximum SrSO4 saturation exceeded, decrease recovery.";
			Warn[6] = "*** WARNING *** BasSO4 solubility exceeded, add scale inhibitor";
			Warn[7] = "*** WARNING *** Maximum BaSO4 saturation exceeded, decrease recovery.";
			Warn[8] = "*** WARNING *** CaF2 solubility exceeded, add scale inhibitor";
			Warn[9] = "*** WARNING *** Maximum CaF2 saturation exceeded, decrease recovery.";
			Warn[10] = "*** WARNING *** Maximum Silica concentration exceeded, decrease recovery.";
			Warn[11] = "*** WARNING *** Silica solubility exceeded, add scale inhibitor";
			Warn[12] = "*** WARNING *** Maximum Beta Value of 1.2 exceeded. Reduce recovery or increase element path length!";
			Warn[13] = "*** WARNING *** Minimum Net Driving Pressure is Below 10 psi. Adjust Recovery or Feed Pressure!";
			Warn[14] = "*** WARNING *** Minimum Net Driving Pressure is Below 0.7 Bar. Adjust Recovery or Feed Pressure!";

			Warn[15] = "*** WARNING *** Iron should be limited to 0.05 mg/L to prevent iron fouling. Please refer to our Pretreatment Guides for more information.";
			Warn[16] = "*** WARNING *** Manganese should be limited to 0.05 mg/L to prevent manganese fouling. Please refer to our Pretreatment Guides for more information.";
			Warn[17] = "*** WARNING *** Aluminum should be limited to 0.05 mg/L to prevent aluminum fouling. Please refer to our Pretreatment Guides for more information.";
			Warn[18] = "*** WARNING *** SDI should be limited to 5.0 to prevent fouling. Please investigate necessary means of pretreatment to lower turbidity levels.";
			Warn[19] = "*** WARNING *** Turbidity should be limited to 1.0 NTU to prevent fouling. Please investigate necessary means of pretreatment to lower turbidity levels.";

			// The series code comes from the first tier whose six limits all hold; the first two
			// tiers both give strHSD, the third "9000", and anything else "9500". Example: LSI 1.5
			// with low sulfate, fluoride and silica fails the first tier but meets the second.
			if (Satindex < 1.0 && CaSulfateSat < 150.0 && StronSulfateSat < 200.0 && BariumSulfateSat < 200.0 && CaFluorideSat < 200.0 && SilicaSat < 100.0)
			{
				series = strHSD;
			}
			else if (Satindex < 1.8 && CaSulfateSat < 250.0 && StronSulfateSat < 800.0 && BariumSulfateSat < 7000.0 && CaFluorideSat < 8000.0 && SilicaSat < 100.0)
			{
				series = strHSD;
			}
			else if (Satindex < 2.0 && CaSulfateSat < 225.0 && StronSulfateSat < 600.0 && BariumSulfateSat < 6000.0 && CaFluorideSat < 10000.0 && SilicaSat < 100.0)
			{
				series = "9000";
			}
			else
			{
				series = "9500";
			}

			//Scale inhibitor dose
			if (Satindex <= 0.0)
			{
				// No calcium carbonate term is applied when the saturation index is 0 or below.
				Cva1 = 0.0;
			}
			else
			{
				Cva1 = (1.0 + 1.5 * Satindex);
			}

			if (CaSulfateSat > 100.0)
			{
				Cva1 += 0.5;
			}

			if (StronSulfateSat > 200.0)
			{
				Cva1 += 0.5;
			}

			if (BariumSulfateSat > 1000.0)
			{
				Cva1 += 0.5;
			}

			if (CaFluorideSat > 100.0)
			{
				Cva1 += 0.5;
			}

			// Silica adds 0.003 per unit, and the total is capped at 8. Example: index 1.0, CaSO4
			// 120 and silica 50 give 2.5 + 0.5 + 0.15 = 3.15 ppm.
			Cva2 = (0.003 * SilicaSat);
			Cva1 = Cva1 + Cva2;

			if (Cva1 > 8.0)
			{
				Cva1 = 8.0;
			}

			// Ql is the feed flow without the recirculated part, both on the per-minute scale of
			// flow_feed.
			Ql = model.Pass[passNumber].CalcData.flow_feed[0] - model.Pass[0].CalcData.RecircFlowOriginal / 1440.0;

			Double QRecirc = model.Pass[0].CalcData.RecircFlowOriginal / 1440.0;

			Double SystemRecovery = model.Pass[0].Recovery / 100.0;

			if (model.Pass[0].CalcData.RecircFlowOriginal > 0)
			{
				// With recirculation the dose is scaled to the fresh feed. Example: Ql 10, QRecirc
				// 5 and recovery 0.6 give 15 * 0.4 / (4 + 5) ≈ 0.667, so 3 ppm becomes 2 ppm.
				Cva1 = Cva1 * (Ql + QRecirc) * (1.0 - SystemRecovery) / (Ql * (1.0 - SystemRecovery) + QRecirc);
			}

			// Example: 3 ppm at Ql 100 gives 3e-6 * 100 * 3785 ≈ 1.14.
			antiscalantRate = Cva1 * 0.000001 * Ql * 3785.0;

			// Below 2.0 the dose is diluted for a 10-unit tank; rate 1.5 gives dilution 0.5, so 5
			// of antiscalant and 5 of permeate. At 2.0 or more both volumes stay 0.
			if (antiscalantRate < 2.0)
			{
				dilution = antiscalantRate / 3.0;
				antiscalantVolume = 10.0 * dilution;
				permeateVolume = 10.0 - antiscalantVolume;
			}

			bool IsMetric = model.Pass[0].UnitType == "metric";

			if (!IsMetric)
			{
				// Usage is the rate over 1440, divided by 3785 for gallons or by 1000 for liters.
				dailyUsage = antiscalantRate * 1440.0 / 3785.0;
			}
			else
			{
				dailyUsage = antiscalantRate * 1440.0 / 1000.0;
			}

			monthlyUsage = 30.0 * dailyUsage;

			String chemical = "None";

			// The chemical name comes from Pass[0].ChemType, and the usage lines below use pass
			// 0's dos_daily and dos_monthly, whichever pass is being scored. Any other type prints
			// "None".
			switch (model.Pass[0].ChemType)
			{
				case "H2SO4":
					chemical = "H2SO4 98%";
					break;
				case "HCl":
					chemical = "HCl 37%";
					break;
				case "NaOH":
					chemical = "NaOH 30%";
					break;
			}

			dosageText = "For optimum system performance, treatment should include Tripol " + series + " series antiscalant at a dosage rate of " + Cva1.ToString("0.0") + " ppm. ";

			String chemicalUsage;

			if (!IsMetric)
			{
				if (antiscalantRate >= 2.0)
				{
					dosageText = dosageText + "Inject " + antiscalantRate.ToString("0.0") + " ml/min into the RO feedstream. ";
				}
				else
				{
					dosageText = dosageText + " You will be required to mix a diluted solution of antiscalant. ";
					dosageText = dosageText + "For every 10 gallons of volume in your solution tank, mix " + antiscalantVolume.ToString("0.0") + " gallons of ";
					dosageText = dosageText + "antiscalant with " + permeateVolume.ToString("0.0") + " gallons of RO permeate water. ";
					dosageText = dosageText + "Inject this solution into the RO feedstream at a rate of 3 ml/min. ";
				}
				dosageText = dosageText + "Antiscalant should be injected at a point where there is a turbulent ";
				dosageText = dosageText + "flow prior to or just after the pre-RO cartridge filters. The most common ";
				dosageText = dosageText + "injection point is just prior to or just after the pre-RO cartridge filters.";
				dosageText = dosageText + Environment.NewLine + Environment.NewLine;

				dosageText = dosageText + "Operating 24 hours per day, the maximum daily antiscalant usage ";
				dosageText = dosageText + "will be " + dailyUsage.ToString("0.0") + " gallons. Operating 24 hours per day for 30 days each month, ";
				dosageText = dosageText + "the maximum monthly antiscalant usage will be " + monthlyUsage.ToString("0.0") + " gallons.";
				dosageText = dosageText + Environment.NewLine + Environment.NewLine;

				chemicalUsage = "Operating 24 hours per day, the maximum daily usage of " + chemical + " will ";
				chemicalUsage = chemicalUsage + "be " + model.Pass[0].CalcData.dos_daily.ToString("0.0") + " pounds.";
				chemicalUsage = chemicalUsage + Environment.NewLine;
				chemicalUsage = chemicalUsage + "Operating 30 days per month the monthly usage of " + chemical + " will ";
				chemicalUsage = chemicalUsage + "be " + model.Pass[0].CalcData.dos_monthly.ToString("0.0") + " pounds.";
				chemicalUsage = chemicalUsage + Environment.NewLine + Environment.NewLine;

				chemicalUsageText = chemicalUsage;
			}
			else
			{
				if (antiscalantRate >= 2.0)
				{
					dosageText = dosageText + "Inject " + antiscalantRate.ToString("0.0") + " ml/min into the RO feedstream. ";
				}
				else
				{
					dosageText = dosageText + "Inject " + antiscalantRate.ToString("0.0") + " ml/min into the RO feedstream. ";
					dosageText = dosageText + " You will be required to mix a diluted solution of antiscalant. ";
					// Metric text scales the gallon volumes by 3.8 for a 38-liter tank, so 5
					// becomes 19.
					dosageText = dosageText + "For every 38 liters of volume in your solution tank, mix " + (3.8 * antiscalantVolume).ToString("0.0") + " liters of ";
					dosageText = dosageText + "antiscalant with " + (3.8 * permeateVolume).ToString("0.0") + " liters of RO permeate water. ";
					dosageText = dosageText + "Inject this solution into the RO feedstream at a rate of 3 ml/min. ";
				}
				dosageText = dosageText + "Antiscalant should be injected at a point where there is a turbulent ";
				dosageText = dosageText + "flow prior to or just after the pre-RO cartridge filters. The most common ";
				dosageText = dosageText + "injection point is just prior to or just after the pre-RO cartridge filters.";
				dosageText = dosageText + Environment.NewLine + Environment.NewLine;

				dosageText = dosageText + "Operating 24 hours per day, the maximum daily antiscalant usage ";
				dosageText = dosageText + "will be " + dailyUsage.ToString("0.0") + " liters. Operating 24 hours per day for 30 days each month, ";
				dosageText = dosageText + "the maximum monthly antiscalant usage will be " + monthlyUsage.ToString("0.0") + " liters.";
				dosageText = dosageText + Environment.NewLine + Environment.NewLine;

				chemicalUsage = "Operating 24 hours per day, the maximum daily usage of " + chemical + " will ";
				chemicalUsage = chemicalUsage + "be " + model.Pass[0].CalcData.dos_daily.ToString("0.0") + " kgs.";
				chemicalUsage = chemicalUsage + Environment.NewLine;
				chemicalUsage = chemicalUsage + "Operating 30 days per month the monthly usage of " + chemical + " will ";
				chemicalUsage = chemicalUsage + "be " + model.Pass[0].CalcData.dos_monthly.ToString("0.0") + " kgs.";
				chemicalUsage = chemicalUsage + Environment.NewLine + Environment.NewLine;

				chemicalUsageText = chemicalUsage;
			}

			//Warnings
			if (Satindex <= 2.2 && Satindex > 0.0)
			{
				// Each condition sets the flag at the same index as its Warn text. The lower range
				// asks for inhibitor; the upper range also sets exceeded, which adds the closing
				// note.
				Warn2[0] = true;
			}

			if (Satindex > 2.2)
			{
				Warn2[1] = true;
				exceeded = true;
			}

			if (CaSulfateSat > 100.0 && CaSulfateSat <= 250.0)
			{
				Warn2[2] = true;
			}

			if (CaSulfateSat > 250.0)
			{
				Warn2[3] = true;
				exceeded = true;
			}

			if (StronSulfateSat > 100.0 && StronSulfateSat <= 800.0)
			{
				Warn2[4] = true;
			}

			if (StronSulfateSat > 800.0)
			{
				Warn2[5] = true;
				exceeded = true;
			}

			if (BariumSulfateSat > 100.0 && BariumSulfateSat <= 7000.0)
			{
				Warn2[6] = true;
			}

			if (BariumSulfateSat > 7000.0)
			{
				Warn2[7] = true;
				exceeded = true;
			}

			if (CaFluorideSat > 100.0 && CaFluorideSat <= 10000.0)
			{
				Warn2[8] = true;
			}

			if (CaFluorideSat > 10000.0)
			{
				Warn2[9] = true;
				exceeded = true;
			}

			if (SilicaSat > 125.0)
			{
				Warn2[10] = true;
				exceeded = true;
			}

			if (SilicaSat > 100.0 && SilicaSat <= 125.0)
			{
				Warn2[11] = true;
			}

			if (model.Pass[passNumber].CalcData.BetaWarning == 1)
			{
				Warn2[12] = true;
			}

			if (model.Pass[passNumber].CalcData.PnetiWarning > 0)
			{
				// The same low driving pressure flag selects the psi text for imperial and the bar
				// text otherwise.
				if (!IsMetric)
				{
					Warn2[13] = true;
				}
				else
				{
					Warn2[14] = true;
				}
			}

			// These feed-quality limits read model-level values, so both passes report them.
			if (model.Iron > 0.05)
			{
				Warn2[15] = true;
			}

			if (model.Manganese > 0.05)
			{
				Warn2[16] = true;
			}

			if (model.Aluminum > 0.05)
			{
				Warn2[17] = true;
			}

			if (model.SaltDensityIndex > 5.0)
			{
				Warn2[18] = true;
			}

			if (model.Turbidity > 1.0)
			{
				Warn2[19] = true;
			}

			// Each call appends a newline and its warnings. Calc clears passWarnings between passes.
			passWarnings = passWarnings + Environment.NewLine;

			// Warnings appear in index order, not in the order the conditions were tested.
			for (var i = 0; i <= 19; i++)
			{
				if (Warn2[i])
				{
					passWarnings = passWarnings + Warn[i] + Environment.NewLine;
				}
			}

			if (exceeded)
			{
				passWarnings = passWarnings + Environment.NewLine + "Maximum saturations may sometimes be exceeded. Please contact TELNOTO for more information.";
			}

			// The outputs are filled only when sScalant is non-empty. Calc passes "", so the scalant
			// values stay 0.
			if (sScalant != "")
			{
				sScalant = series;
				scalantDose = Cva1;
				scalantVolume = antiscalantVolume;
				scalantPermeateVolume = permeateVolume;
				scalantDailyUsage = dailyUsage;
				scalantMonthlyUsage = monthlyUsage;
			}
		}

		private void DebugOut(ProjectionModel model, Int32 passNumber)
		{
			// Logs the whole model through _logService with the tag "DebugOut".
			_logService.LogValues(model, "DebugOut");
		}
    }
}
