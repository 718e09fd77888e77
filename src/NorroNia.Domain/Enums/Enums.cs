/*
 * Option sets for foot side selection, patient gender and which feet are affected.
 */
namespace NorroNia.Domain.Enums;

public enum FootSide
{
    Auto,
    Left,
    Right
}

public enum Gender
{
    NotSpecified,
    Male,
    Female,
    Other
}

public enum FootAffected
{
    Left,
    Right,
    Both
}
