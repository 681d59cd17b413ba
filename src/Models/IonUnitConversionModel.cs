/*
 * Pairs a name with its meqL and CaCO3 figures.
 */
namespace ServiceApp.Models
{
    public class IonUnitConversionModel
    {
        public string Name { get; set; }
        public double meqL { get; set; }
        public double CaCO3 { get; set; }
    }
}
