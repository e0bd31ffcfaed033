/*
 * Three compression quality levels, ordered from High to Low.
 */
namespace LanriVik.ViewModels;

public enum CompressQuality
{
    High,
    Medium,
    Low
}
