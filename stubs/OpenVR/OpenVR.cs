// Stand-in for OpenVR's C# binding and the SteamVR runtime behind it (a host program): only the
// members OpenVrApi calls. Init finds the runtime and config folders through OpenVR's paths file
// (LocalApplicationData/openvr/openvrpaths.vrpath). The tracked devices come from the plain file
// devices.txt in the runtime folder, one a line: class serial and the 12 numbers of its raw pose,
// e.g. "GenericTracker LHR-0001 1 0 0 0 0 1 0 0 0 0 1 0". A committed chaperone setup is written
// to chaperone_info.vrchap in the config folder, where SteamVR keeps it.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valve.VR;

public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
}

public struct HmdVector3_t
{
    public float v0, v1, v2;
}

public struct HmdQuad_t
{
    public HmdVector3_t vCorners0, vCorners1, vCorners2, vCorners3;
}

public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    public bool bPoseIsValid;
}

public enum ETrackedDeviceClass
{
    Invalid = 0,
    HMD = 1,
    Controller = 2,
    GenericTracker = 3,
    TrackingReference = 4,
    DisplayRedirect = 5
}

public enum EVRInitError
{
    None = 0,
    Init_InstallationNotFound = 100
}

public enum EVRApplicationType
{
    VRApplication_Background = 3
}

public enum ETrackedDeviceProperty
{
    Prop_SerialNumber_String = 1002
}

public enum ETrackedPropertyError
{
    TrackedProp_Success = 0
}

public enum ETrackingUniverseOrigin
{
    TrackingUniverseRawAndUncalibrated = 2
}

public enum EChaperoneConfigFile
{
    Live = 1
}

public class OpenVR
{
    public const uint k_unMaxTrackedDeviceCount = 64;

    public static CVRChaperoneSetup ChaperoneSetup { get; private set; }

    public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
    {
        try
        {
            var pathsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");
            var paths = JsonNode.Parse(File.ReadAllText(pathsFile))!;
            var runtime = (string)paths["runtime"]![0]!;
            ChaperoneSetup = new CVRChaperoneSetup(Path.Combine((string)paths["config"]![0]!, "chaperone_info.vrchap"));
            peError = EVRInitError.None;
            return new CVRSystem(File.ReadAllLines(Path.Combine(runtime, "devices.txt")));
        }
        catch (Exception)
        {
            peError = EVRInitError.Init_InstallationNotFound;
            return null;
        }
    }

    /// <summary>
    /// Only forgets the chaperone setup, whereas the real Shutdown also ends the connection to the
    /// runtime.
    /// </summary>
    public static void Shutdown() => ChaperoneSetup = null;
}

public class CVRSystem
{
    private readonly string[][] _devices;

    internal CVRSystem(string[] lines)
    {
        _devices = lines.Where(l => l.Trim() != "").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
    }

    public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) =>
        unDeviceIndex < _devices.Length ? Enum.Parse<ETrackedDeviceClass>(_devices[unDeviceIndex][0]) : ETrackedDeviceClass.Invalid;

    /// <summary>
    /// Ignores prop and unBufferSize and always gives the device's serial whole. The real binding
    /// reads the requested property and fills at most unBufferSize characters.
    /// </summary>
    public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
    {
        pchValue.Clear().Append(_devices[unDeviceIndex][1]);
        pError = ETrackedPropertyError.TrackedProp_Success;
        return (uint)pchValue.Length + 1;
    }

    /// <summary>
    /// Ignores eOrigin and the prediction time, and marks every listed device's pose valid,
    /// straight from devices.txt.
    /// </summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
    {
        for (var i = 0; i < _devices.Length && i < pTrackedDevicePoseArray.Length; i++)
        {
            var m = _devices[i].Skip(2).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            pTrackedDevicePoseArray[i] = new TrackedDevicePose_t
            {
                bPoseIsValid = true,
                mDeviceToAbsoluteTracking = new HmdMatrix34_t
                {
                    m0 = m[0], m1 = m[1], m2 = m[2], m3 = m[3], m4 = m[4], m5 = m[5],
                    m6 = m[6], m7 = m[7], m8 = m[8], m9 = m[9], m10 = m[10], m11 = m[11]
                }
            };
        }
    }
}

public class CVRChaperoneSetup
{
    private readonly string _chaperoneFile;
    private HmdMatrix34_t _zeroPose;
    private float[] _playArea;
    private HmdQuad_t[] _bounds;

    internal CVRChaperoneSetup(string chaperoneFile) => _chaperoneFile = chaperoneFile;

    public void SetWorkingStandingZeroPoseToRawTrackingPose(ref HmdMatrix34_t pMatStandingZeroPoseToRawTrackingPose) =>
        _zeroPose = pMatStandingZeroPoseToRawTrackingPose;

    public void SetWorkingPlayAreaSize(float sizeX, float sizeZ) => _playArea = new[] { sizeX, sizeZ };

    public void SetWorkingCollisionBoundsInfo(HmdQuad_t[] pQuadsBuffer) => _bounds = pQuadsBuffer;

    /// <summary>Writes the working copy as plain JSON: the zero pose's 12 numbers, the play area
    /// size and each collision bound's 4 corners (x, y, z).</summary>
    public bool CommitWorkingCopy(EChaperoneConfigFile configFile)
    {
        // configFile is ignored, so every commit goes to the one file.
        var p = _zeroPose;
        Directory.CreateDirectory(Path.GetDirectoryName(_chaperoneFile)!);
        File.WriteAllText(_chaperoneFile, JsonSerializer.Serialize(new
        {
            standing_zero_pose = new[] { p.m0, p.m1, p.m2, p.m3, p.m4, p.m5, p.m6, p.m7, p.m8, p.m9, p.m10, p.m11 },
            play_area = _playArea,
            collision_bounds = _bounds?.Select(q => new[] { q.vCorners0, q.vCorners1, q.vCorners2, q.vCorners3 }
                .SelectMany(c => new[] { c.v0, c.v1, c.v2 }))
        }));
        return true;
    }
}
