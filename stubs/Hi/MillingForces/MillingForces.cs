// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MillingForces;

/// <summary>
/// The brief of a milling step's forces. Cutting physics are behind the licence: without it every quantity is NaN.
/// </summary>
public class MillingForceBrief
{
    /// <summary>The largest cutting force on the tool running coordinate, per axis.</summary>
    public double[] MaxForce_N { get; set; } = [double.NaN, double.NaN, double.NaN];

    /// <summary>The mean absolute spindle torque.</summary>
    public double AvgAbsTorque_Nm { get; set; } = double.NaN;
}
