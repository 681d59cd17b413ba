/*
 * Two-way classification of an ion, assigned by name in ProjectionModel.SetIonTypes.
 */
namespace ServiceApp.Enums
{
    public enum IonType
    {
        Cation,
        Anion
    }
}
