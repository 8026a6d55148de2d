namespace Agent.Models.SteamVR;

// Skeleton: the SteamVR issue settles its members.
public class ZeroPoseData
{
    public float[] Area { get; set; }
    public float[][] Bounds { get; set; }
}
