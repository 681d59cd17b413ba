/*
 * Holds one element's figures as plain settable properties; SettingsService stores these in a
 * dictionary keyed by Model, loaded from elements.json or seeded from built-in defaults.
 */
namespace ServiceApp.Models
{
    public class ElementModel
    {
        public string Model { get; set; }
        public double Diameter { get; set; }
        public double Length { get; set; }
        public double Reject { get; set; }
        public double Flow { get; set; }
        public double pcoef { get; set; }
        public double pExp { get; set; }
        public double area { get; set; }
        public double leak { get; set; }
        public double Atc1 { get; set; }
        public double PSTD { get; set; }
        public double TCor { get; set; }
    }
}
