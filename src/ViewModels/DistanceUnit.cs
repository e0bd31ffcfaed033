/*
 * Units for distance values, either meters or kilometers.
 */
namespace LanriVik.ViewModels;

public enum DistanceUnit
{
    Meters,
    Kilometers
}
