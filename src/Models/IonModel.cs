/*
 * Describes one ion entry: its name, value, unit text, weight and IonType.
 */
using ServiceApp.Enums;

namespace ServiceApp.Models
{
    public class IonModel
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public string UnitType { get; set; }
        public double Weight { get; set; }
        public IonType IonType { get; set; }
        /// <summary>
        /// The empty constructor starts an ion at zero in "ppm".
        /// </summary>
        public IonModel()
        {
            Value = 0;
            UnitType = "ppm";
        }

        /// <summary>
        /// This constructor takes no weight, so Weight stays at zero until it is set separately.
        /// </summary>
        public IonModel(
            string name,
            IonType ionType,
            double value,
            string unitType)
        {
            Name = name;
            Value = value;
            UnitType = unitType;
            IonType = ionType;
        }
    }
}
