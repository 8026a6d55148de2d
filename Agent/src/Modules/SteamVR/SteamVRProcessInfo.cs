/*
 * Holds the process watcher for the SteamVR monitor executable; the watcher stays null until Init
 * is called.
 */
using HTTPProtocol.Helpers;
using Valve.VR.Extensions;

namespace Agent.Modules.SteamVR;

public class SteamVRProcessInfo
{
	private AppProcessWatcher watcher;

	public void Init()
	{
		watcher = new AppProcessWatcher(OpenVrPathHelper.GetVrMonitorPath);
	}

	public AppProcessWatcher Watcher
	{
		get => watcher;
	}
}
