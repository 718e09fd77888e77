/*
 * Names the kinds of insole elements and the sides they apply to, with Both as the zero default.
 */
namespace NorroNia.Domain.ValueObjects;

public enum InsoleElementType
{
    MetatarsalPad,
    RetrocapitalBar,
    Relief,
    Hole,
    HeelLift,
    MortonExtension,
    KineticWedge,
    HeelHorseshoe,
    AntiValgusBar,
    MetatarsalOlive
}

public enum InsoleElementSide
{
    Both,
    Left,
    Right
}
