namespace Agent.Models.SteamVR;

// Skeleton: the SteamVR issue settles its members.
public class MultiverseData
{
}
