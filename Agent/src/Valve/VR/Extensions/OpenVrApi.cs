/*
 * WithSystem opens OpenVR, runs one call and shuts it down, so public calls share no session;
 * Devices lists the occupied slots and Pose reads their raw poses. The zero-pose methods commit
 * the chaperone working copy live, while the file methods go through WithFiles, which logs any
 * exception and returns false.
 */
using System.Text;
using Agent.Models.SteamVR;
using Serilog;
using Valve.VR.Model;

namespace Valve.VR.Extensions;

/// <summary>
/// The tracked devices, their poses and the chaperone setup through OpenVR, opened for each call as
/// a background application (SteamVR is not started for it); and SteamVR's calibration files.
/// </summary>
public class OpenVrApi
{
    private static readonly ILogger log = Log.ForContext(typeof(OpenVrApi));

    /// <summary>
    /// ToList runs inside WithSystem because the devices must be read before OpenVR shuts down; a
    /// failed init gives an empty list.
    /// </summary>
    public IEnumerable<TrackedDevice> TrackedDevices =>
        WithSystem(system => Devices(system).Select(d => d.Device).ToList()) ?? new List<TrackedDevice>();

    /// <summary>The device's raw tracking pose; null for a serial OpenVR doesn't list.</summary>
    public HmdMatrix34_t? GetDevicePose(string serialNumber) => WithSystem(system =>
    {
        // A serial that isn't found gives the default tuple, whose Device is null, hence the check
        // below.
        var device = Devices(system).FirstOrDefault(d => d.Device.SerialNumber == serialNumber);
        return device.Device is null ? null : Pose(system, device.Index);
    });

    public static void SetZeroPoseAndPlayArea(HmdMatrix34_t pose, float[] area, float[][] bounds) => WithSystem(_ =>
    {
        var setup = OpenVR.ChaperoneSetup;
        setup.SetWorkingStandingZeroPoseToRawTrackingPose(ref pose);
        if (area != null)
            setup.SetWorkingPlayAreaSize(area[0], area[1]);
        // Each entry is a 12-float quad with corners at offsets 0, 3, 6 and 9: [0,0,0, 0,2.4,0,
        // 1,2.4,0, 1,0,0] is a wall 1 m wide and 2.4 m high.
        if (bounds != null)
            setup.SetWorkingCollisionBoundsInfo(bounds.Select(b => new HmdQuad_t
            {
                vCorners0 = Corner(b, 0), vCorners1 = Corner(b, 3), vCorners2 = Corner(b, 6), vCorners3 = Corner(b, 9)
            }).ToArray());
        return setup.CommitWorkingCopy(EChaperoneConfigFile.Live);
    });

    /// <summary>
    /// The controllers lie on the floor: the zero pose stands midway between the first two, level,
    /// its X axis pointing from the first to the second. Null without two controllers.
    /// </summary>
    public HmdMatrix34_t? SetZeroPoseAndPlayAreaWithControllers(float[] area, float[][] bounds)
    {
        // Takes the first two controllers, in slot order, that have a valid pose; a failed init
        // makes poses null, which the check below rejects.
        var poses = WithSystem(system => Devices(system).Where(d => d.Device.Type == ETrackedDeviceClass.Controller)
            .Select(d => Pose(system, d.Index)).OfType<HmdMatrix34_t>().Take(2).ToList());
        if (poses is not { Count: 2 })
            return null;

        HmdMatrix34_t a = poses[0], b = poses[1];
        // Height is left out, so the pose stays level even when one controller lies higher than
        // the other.
        float dx = b.m3 - a.m3, dz = b.m11 - a.m11, length = MathF.Sqrt(dx * dx + dz * dz);
        // The rotation columns are X = (dx, 0, dz)/length, Y up and Z = (-dz, 0, dx)/length; for
        // example, controllers at x 0 and 2 with equal z give the identity rotation and an origin
        // at x 1.
        var pose = new HmdMatrix34_t
        {
            m0 = dx / length, m2 = -dz / length, m3 = (a.m3 + b.m3) / 2,
            m5 = 1, m7 = (a.m7 + b.m7) / 2,
            m8 = dz / length, m10 = dx / length, m11 = (a.m11 + b.m11) / 2
        };
        // Opens OpenVR again for the write; the pose is returned whether or not the commit
        // succeeds.
        SetZeroPoseAndPlayArea(pose, area, bounds);
        return pose;
    }

    public bool SetMultiverseData(MultiverseData data) => WithFiles(() =>
    {
        var lighthouseDbPath = OpenVrPathHelper.GetLighthouseDbPath();
        // CreateDirectory also makes the config folder, so the chaperone write below finds it.
        Directory.CreateDirectory(Path.GetDirectoryName(lighthouseDbPath));
        File.WriteAllText(lighthouseDbPath, data.LighthouseDb);
        File.WriteAllText(OpenVrPathHelper.GetChaperoneInfoPath(), data.ChaperoneInfo);
    });

    /// <summary>
    /// File.Delete ignores absent files, so a second reset still returns true; a missing paths file
    /// makes FirstFolder throw, which gives false.
    /// </summary>
    public bool ResetMultiverse() => WithFiles(() =>
    {
        File.Delete(OpenVrPathHelper.GetLighthouseDbPath());
        File.Delete(OpenVrPathHelper.GetChaperoneInfoPath());
    });

    private static bool WithFiles(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            log.Error(e, "Error writing SteamVR's calibration files");
            return false;
        }
    }

    /// <summary>Runs the call with OpenVR open; logs and returns the default when it can't open.</summary>
    private static T WithSystem<T>(Func<CVRSystem, T> call)
    {
        var error = EVRInitError.None;
        var system = OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background);
        if (error != EVRInitError.None)
        {
            log.Error($"OpenVR init failed: {error}");
            return default;
        }

        try
        {
            return call(system);
        }
        finally
        {
            OpenVR.Shutdown();
        }
    }

    private static List<(uint Index, TrackedDevice Device)> Devices(CVRSystem system)
    {
        var devices = new List<(uint, TrackedDevice)>();
        for (uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++)
        {
            var type = system.GetTrackedDeviceClass(i);
            if (type == ETrackedDeviceClass.Invalid)
                continue;
            var error = ETrackedPropertyError.TrackedProp_Success;
            var serial = new StringBuilder(64);
            system.GetStringTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_SerialNumber_String, serial, (uint)serial.Capacity, ref error);
            devices.Add((i, new TrackedDevice { SerialNumber = serial.ToString(), Type = type }));
        }

        return devices;
    }

    private static HmdMatrix34_t? Pose(CVRSystem system, uint index)
    {
        var poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        // Raw, uncalibrated space is the one the zero pose is set against; 0 seconds asks for the
        // current pose.
        system.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated, 0, poses);
        return poses[index].bPoseIsValid ? poses[index].mDeviceToAbsoluteTracking : null;
    }

    private static HmdVector3_t Corner(float[] quad, int i) => new() { v0 = quad[i], v1 = quad[i + 1], v2 = quad[i + 2] };
}
