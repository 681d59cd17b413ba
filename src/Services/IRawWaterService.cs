/*
 * Contract for raw-water calculations on a projection: calculation, auto-balancing and summation,
 * plus osmotic and saturation helpers that work on plain values.
 */
using ServiceApp.Models;
using System;

namespace ServiceApp.Services
{
    public interface IRawWaterService
    {
        ServiceResult Calculate(ProjectionModel model);
        ServiceResult AutoBalance(ProjectionModel model);
        void CalculateSummation(ProjectionModel model);
        /// <summary>
        /// Results come back through Action&lt;double&gt; callbacks rather than return values, so
        /// the caller supplies one setter per output.
        /// </summary>
        void CalculateOsmoIon(double tds, double[] vppm, Action<double> dIon_str, double temp, Action<double> OsmoticP);
        void CalculateSaturation(double temp, double pH, double tds, double[] vppm, double dIon_str, Action<double> BariumSulfateSat, Action<double> CaSulfateSat, Action<double> CaFluorideSat, Action<double> StronSulfateSat, Action<double> SilicaSat, Action<double> dIndexl, Action<double> dIndexs);
    }
}
