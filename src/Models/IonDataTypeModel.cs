/*
 * Carries one ion's per-type figures, valency and weight as plain properties. An instance can be
 * built empty and filled property by property, or filled at once through the eight-argument
 * constructor.
 */
namespace ServiceApp.Models
{
    public class IonDataTypeModel
    {
        public double SB_Type { get; set; }
        public double A153_TS80_Type { get; set; }
        public int Valency { get; set; }
        public double Weight { get; set; }
        public double A152_ACM1_Type { get; set; }
        public double Other_Type { get; set; }
        public double TS_40_Type { get; set; }
        public double UF_MF_Type { get; set; }

        public IonDataTypeModel()
        {

        }

        /// <summary>
        /// Each argument goes to its matching property in order. Seven of the eight parameters are
        /// doubles, so two swapped arguments at a call site still compile but store figures under
        /// the wrong property.
        /// </summary>
        public IonDataTypeModel(
            double sb_Type,
            double a153_TS80_Type,
            int valency,
            double weight,
            double a152_ACM1_Type,
            double other_Type,
            double ts_40_Type,
            double uf_MF_Type)
        {
            SB_Type = sb_Type;
            A153_TS80_Type = a153_TS80_Type;
            Valency = valency;
            Weight = weight;
            A152_ACM1_Type = a152_ACM1_Type;
            Other_Type = other_Type;
            TS_40_Type = ts_40_Type;
            UF_MF_Type = uf_MF_Type;
        }
    }
}
