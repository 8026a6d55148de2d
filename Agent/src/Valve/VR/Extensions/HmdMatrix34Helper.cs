namespace Valve.VR.Extensions;

public static class HmdMatrix34Helper
{
    /// <summary>
    /// A tracker lies flat on the floor with its local Z axis up: the pose is turned a quarter turn
    /// about its local X axis, so that its Y axis points up (new axes: X, Z, -Y; same position).
    /// </summary>
    public static HmdMatrix34_t RotateZeroPose(HmdMatrix34_t p) => new()
    {
        m0 = p.m0, m1 = p.m2, m2 = -p.m1, m3 = p.m3,
        m4 = p.m4, m5 = p.m6, m6 = -p.m5, m7 = p.m7,
        m8 = p.m8, m9 = p.m10, m10 = -p.m9, m11 = p.m11
    };
}
