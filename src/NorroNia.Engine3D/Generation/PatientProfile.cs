/*
 * Defines a patient's foot conditions and activity levels; each condition is a single bit, so one
 * value can combine several.
 */
namespace NorroNia.Engine3D.Generation
{
    [System.Flags]
    public enum FootCondition
    {
        None = 0,
        PlantarFasciitis = 1 << 0,
        Metatarsalgia = 1 << 1,
        FlatFoot = 1 << 2,
        CavusFoot = 1 << 3,
        Diabetic = 1 << 4,
        HalluxLimitus = 1 << 5,
        PediatricFlatFoot = 1 << 6
    }

    public enum ActivityLevel
    {
        Sedentary,
        Normal,
        Sport
    }
}
