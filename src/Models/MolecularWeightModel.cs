/*
 * Plain record of a named entry's weight and integer valency.
 */
namespace ServiceApp.Models
{
    public class MolecularWeightModel
    {
        public string Name { get; set; }
        public double Weight { get; set; }
        public int Valency { get; set; }
    }
}
