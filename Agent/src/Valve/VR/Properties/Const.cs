/*
 * A static Default instance that holds SteamVR room setup's process name.
 */
namespace Valve.VR.Properties;

public class Const
{
    public static Const Default { get; } = new();

    public string SteamVrRoomSetupProcessName { get; } = "steamvr_room_setup";
}
