/*
 * Plain data holders: post-processing settings with defaults, progress counters with a current
 * name, and outcome counts.
 */
namespace LanriVik.ViewModels;

public class GpsPostProcess
{
    public bool EnableNoise { get; set; } = true;
    public int NoiseLevel { get; set; } = 3;
    /// <summary>
    /// Unlike the other settings, this has no default and stays null until set.
    /// </summary>
    public double[]? BrightnessRange { get; set; }
}

public class GpsProgress
{
    public int Current;
    public int Total;
    public string CurrentName = "";
}

public class GpsResult
{
    public int Success;
    public int Failed;
    public bool Cancelled;
}
