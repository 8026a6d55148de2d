/*
 * Carries an OpenVR pose out through the HTTP API as twelve properties, each copied from the
 * matching field of the struct.
 */
using Valve.VR;

namespace HTTPProtocol.Models.SteamVR;

/// <summary>A 3×4 pose, row by row: rotation in columns 0–2, position in column 3.</summary>
public class HmdMatrix34
{
    public float M0 { get; set; }
    public float M1 { get; set; }
    public float M2 { get; set; }
    public float M3 { get; set; }
    public float M4 { get; set; }
    public float M5 { get; set; }
    public float M6 { get; set; }
    public float M7 { get; set; }
    public float M8 { get; set; }
    public float M9 { get; set; }
    public float M10 { get; set; }
    public float M11 { get; set; }

    /// <summary>
    /// Row r, column c lands in M(4r + c); for example, the height m7 becomes M7.
    /// </summary>
    public static HmdMatrix34 FromHmdMatrix34_t(HmdMatrix34_t m) => new()
    {
        M0 = m.m0, M1 = m.m1, M2 = m.m2, M3 = m.m3,
        M4 = m.m4, M5 = m.m5, M6 = m.m6, M7 = m.m7,
        M8 = m.m8, M9 = m.m9, M10 = m.m10, M11 = m.m11
    };
}
