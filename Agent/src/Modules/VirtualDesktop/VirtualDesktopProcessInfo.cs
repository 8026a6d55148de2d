/*
 * Finds the Virtual Desktop Streamer executable from the Path value in the 64-bit HKLM registry
 * view, and starts, stops or restarts it through ProcessesService. Each construction replaces the
 * static watcher, so every caller sees the watcher of the newest instance. The watcher's ProcessId
 * decides whether a stop is needed. Stopping uses ProcessesService's tracked descriptor when one
 * exists, and otherwise kills the watched PID.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Agent.Models;
using HTTPProtocol.Helpers;

namespace Agent.Modules.VirtualDesktop;

public  class VirtualDesktopProcessInfo
{
	/// <summary>
	/// Serves as both the registered process name and the executable's base name, giving
	/// "VirtualDesktop.Streamer.exe".
	/// </summary>
	public const string VirtualDesktopName = "VirtualDesktop.Streamer";

	private readonly ProcessesService _processesService;

	/// <remarks>
	/// Due to some issues a watcher for virtual desktop it is static and shared between controllers
	/// </remarks>
	public static AppProcessWatcher Instance;
	
	public VirtualDesktopProcessInfo(ProcessesService processesService)
	{
		_processesService = processesService;
		Instance = new AppProcessWatcher(GetVirtualDesktopStreamerPath);
	}

	/// <summary>
	/// Throws ArgumentNullException when the registry value is absent or empty; StartVirtualDesktop
	/// lets it propagate.
	/// </summary>
	internal string GetVirtualDesktopStreamerPath()
	{
		string installLocation = GetVirtualDesktopStreamerInstallLocation();

		if (string.IsNullOrEmpty(installLocation))
		{
			throw new ArgumentNullException(nameof(installLocation));
		}

		return Path.Combine(installLocation, VirtualDesktopName + ".exe");
	}
	
	/// <summary>
	/// Reads the 64-bit view whatever the bitness of this process, and returns null if the key or
	/// the value is absent.
	/// </summary>
	public static string GetVirtualDesktopStreamerInstallLocation()
	{
		using RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		using RegistryKey virtualDesktopKey = regKey.OpenSubKey(@"SOFTWARE\Virtual Desktop, Inc.\Virtual Desktop Streamer");
		return virtualDesktopKey?.GetValue("Path")?.ToString();
	}

	/// <summary>
	/// A watched instance is stopped first, then a new one is launched with no arguments and
	/// without a ProcessesService watcher.
	/// </summary>
	public StartProcessResult StartVirtualDesktop()
	{
		if (Instance.Model.ProcessId is not null)
		{
			StopVirtualDesktop();
		}
		
		var processDescriptor = new ProcessDescriptor
		{
			Name = VirtualDesktopName,
			Path = GetVirtualDesktopStreamerPath(),
			Args = ""
		};

		return _processesService.StartProcess(processDescriptor, startWatcher: false);
	}

	/// <summary>
	/// Returns StopProcess's result only for a tracked process; the kill path and the not-running
	/// case both return null, so null does not mean failure.
	/// </summary>
	public StartProcessResult StopVirtualDesktop()
	{
		if (Instance.Model.ProcessId is not null)
		{
			if (_processesService.Processes.Values.Any(pd => pd.Name == VirtualDesktopName))
			{
				var process = _processesService.ByName(VirtualDesktopName);
				return _processesService.StopProcess(process);
			}
			else
			{
				_processesService.KillProcessById(Instance.Model.ProcessId.Value);
			}
			return null;
		}
		return null;
	}

	/// <summary>
	/// Stop, then start; the start also stops again if the watcher still reports a PID.
	/// </summary>
	public StartProcessResult RestartVirtualDesktop()
	{
		StopVirtualDesktop();
		return StartVirtualDesktop();
	}
}
