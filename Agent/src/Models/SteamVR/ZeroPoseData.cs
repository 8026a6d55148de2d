namespace Agent.Models.SteamVR;

public class ZeroPoseData
{
    /// <summary>The play area's size in metres: X, Z.</summary>
    public float[] Area { get; set; }

    /// <summary>The collision bounds: each one quad, its 4 corners' x, y, z (12 numbers).</summary>
    public float[][] Bounds { get; set; }
}
