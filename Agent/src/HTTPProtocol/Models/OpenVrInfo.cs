/*
 * SteamVR's part of the status report: its process descriptor.
 */
using Agent.Models;

namespace HTTPProtocol.Models;

public class OpenVrInfo
{
    public ProcessDescriptor SteamVrProcess { get; set; }
}
