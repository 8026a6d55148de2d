/*
 * Controls the SteamVR process and its files on disk. It starts and stops SteamVR through
 * ProcessesService, kills by PID when ProcessesService is not tracking it, wipes the local SteamVR
 * app data and the lighthouse database folder, and toggles the read-only bit on the lighthouse
 * database file. The zero-pose and multiverse operations share a busy flag and a lock: a call that
 * finds the flag set returns null or false at once instead of waiting. The multiverse operations
 * run a fixed sequence: stop SteamVR, wipe data, apply the change through OpenVrApi, then restart
 * SteamVR, with a configured delay around the stop and start. Tracker restart and shutdown go
 * through Devcon and LighthouseConsole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using System.Timers;
using Agent.Models;
using Agent.Modules.Settings;
using Agent.Modules.VirtualDesktop;
using Agent.Models.SteamVR;
using Valve.VR;
using Valve.VR.Extensions;
using Valve.VR.Model;
using HmdMatrix34 = HTTPProtocol.Models.SteamVR.HmdMatrix34;
using TrackingDevicesController;
using Const = Valve.VR.Properties.Const;

namespace Agent.Modules.SteamVR;

public class SteamVRService
{
	/// <summary>
	/// Fallback used by KillProcessById when Process.Kill fails.
	/// </summary>
	private static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
	private readonly ProcessesService _processesService;
	private readonly AgentInfoService _agentInfoService;
	private readonly OpenVrApi _openVrApi;
	private readonly SettingsService _settingsService;
	private readonly SteamVRProcessInfo _steamVRProcessInfo;
	/// <summary>
	/// Name under which StartSteamVRProc registers the process with ProcessesService; every by-name
	/// lookup in this class uses it.
	/// </summary>
	public const string SteamVRProcessName = "SteamVR";
	public const string SteamVRFolderName = "SteamVR";

	private readonly ILogger log = Log.ForContext(typeof(SteamVRService));
	/// <summary>
	/// Set inside the lock for the length of a zero-pose or multiverse operation, and read before
	/// the lock is taken, so a caller that sees it set returns immediately instead of queueing.
	/// </summary>
	private bool _multiverseLocked = false;
	private readonly object _multiverseLock = new();

	public SteamVRService(
		ProcessesService processesService, 
		AgentInfoService agentInfoService, 
		SettingsService settingsService, 
		OpenVrApi openVrApi, 
		SteamVRProcessInfo steamVRProcessInfo)
	{
		_processesService = processesService;
		_agentInfoService = agentInfoService;
		_settingsService = settingsService;
		_openVrApi = openVrApi;
		_steamVRProcessInfo = steamVRProcessInfo;
	}

	/// <summary>
	/// Returns a descriptor only when the watcher holds a PID and ProcessesService also tracks a
	/// process by this name. A SteamVR that ProcessesService does not track gives null.
	/// </summary>
	public ProcessDescriptor GetProcessDescriptor()
	{
		if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
		{
			if(_processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
			{
				return _processesService.ByName(SteamVRProcessName);
			}
		}

		return null;
	}
	/// <summary>
	/// Does nothing when the watcher holds no PID. A tracked process is stopped through
	/// ProcessesService; otherwise the watcher's PID is killed directly. The recorded
	/// SteamVrProcess is cleared in both cases.
	/// </summary>
	public void StopSteamVRProc()
	{
		if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
		{
			if(_processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
			{
				var process = _processesService.ByName(SteamVRProcessName);
				_processesService.StopProcess(process);
			}
			else
			{
				KillProcessById(_steamVRProcessInfo.Watcher.Model.ProcessId.Value);
			}

			if(_agentInfoService.CurrentOpenVrInfo is not null)
			{
				_agentInfoService.CurrentOpenVrInfo.SteamVrProcess = null;
			}
		}
	}

	/// <summary>
	/// Any watched instance is stopped first so the new launch replaces it. The descriptor is
	/// recorded in CurrentOpenVrInfo only when the start reports no error.
	/// </summary>
	public StartProcessResult StartSteamVRProc()
	{
		if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
		{
			StopSteamVRProc();
		}
		
		var processDescriptor = new ProcessDescriptor
		{
			Name = SteamVRProcessName,
			Path = OpenVrPathHelper.GetVrMonitorPath(),
			Args = ""
		};

		var result = _processesService.StartProcess(processDescriptor, startWatcher: false);
		
		if(_agentInfoService.CurrentOpenVrInfo is not null && result.Error == StartProcessError.None)
		{
			_agentInfoService.CurrentOpenVrInfo.SteamVrProcess = result.ProcessDescriptor;
		}
		
		return result;
	}

	/// <summary>
	/// Fire-and-forget: returns before the kill finishes. If Process.Kill throws for any reason,
	/// taskkill /F /T is launched to force-end the process tree. Errors are logged only when
	/// taskkill itself cannot be started, and taskkill's exit code is not checked.
	/// </summary>
	public void KillProcessById(int processId)
	{
		Task.Factory.StartNew(() =>
		{	
			try
			{
				Process.GetProcessById(processId).Kill();
			}
			catch (Exception ex)
			{
				try
				{
					Process.Start(new ProcessStartInfo(TaskKillPath, $"/F /pid {processId} /T")
					{
						WindowStyle = ProcessWindowStyle.Hidden
					});
				}
				catch (Exception e)
				{
					log.Error(ex.Message);
					log.Error(e.Message);
				}
			}
			
		});
	}
	
	/// <summary>
	/// Each match is killed asynchronously by id. Disposing the Process objects right away does not
	/// affect those kills, because each task captures only the integer id. Errors are logged and
	/// not thrown.
	/// </summary>
	public void KillProcessByName(string processName)
	{
		try
		{
			Process[] processes = Process.GetProcessesByName(processName);

			if (processes.Length > 0)
			{
				try
				{
					foreach (Process process in processes)
					{
						KillProcessById(process.Id);
					}
				}
				finally
				{
					foreach (Process process in processes)
					{
						process.Dispose();
					}
				}
			}
		}
		catch (Exception ex)
		{
			log.Error(ex.Message);
		}
	}

	/// <summary>
	/// Deletes the contents of %LocalAppData%\SteamVR but keeps the folder itself. A failure on one
	/// entry is logged and skipped so the rest are still removed. A missing folder makes GetFiles
	/// throw, and the outer catch logs that.
	/// </summary>
	public void ClearSteamVrAppData()
	{
		try
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SteamVRFolderName);
			var appDataFolder = new DirectoryInfo(path);
			foreach (FileInfo file in appDataFolder.GetFiles())
			{
				try
				{
					file.Delete();
				}
				catch (Exception e)
				{
					log.Error(e, $"Error deleting file {file?.Name}");
				}
			}
			foreach (var dir in appDataFolder.GetDirectories())
			{
				try
				{
					dir.Delete(true);
				}
				catch (Exception e)
				{
					log.Error(e, $"Error deleting dir {dir?.Name}");
				}
			}
		}
		catch (Exception ex)
		{
			log.Error(ex, "Error clearing steam vr appdata folder");
		}
	}

	/// <summary>
	/// Runs synchronously despite its signature. It returns null when busy or when no pose exists
	/// for deviceSn. The room setup process is killed before the lock is taken.
	/// </summary>
	public async Task<HmdMatrix34> SetZeroPoseAndPlayAreaAsync(ZeroPoseData data, string deviceSn = null)
	{
		if (_multiverseLocked)
		{
			return null;
		}

		KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);
		
		lock (_multiverseLock)
		{
			try
			{
				_multiverseLocked = true;

				TrackedDevice tracker = _openVrApi.TrackedDevices.FirstOrDefault(d => d.SerialNumber == deviceSn);

				HmdMatrix34_t? zeroPose = _openVrApi.GetDevicePose(deviceSn);
				// The file is made writable before the null check, and the finally block sets it
				// read-only again on every path, including the early null return.
				SetReadOnly(false);
				if (zeroPose is null)
					return null;

				// Poses from generic trackers are rotated by the helper before they are applied;
				// other device classes and unknown serials are used as read.
				if (tracker?.Type == ETrackedDeviceClass.GenericTracker)
				{
					zeroPose = HmdMatrix34Helper.RotateZeroPose(zeroPose.Value);
				}

				// With null data, both Area and Bounds are passed as null.
				OpenVrApi.SetZeroPoseAndPlayArea(zeroPose.Value, data?.Area, data?.Bounds);

				return HmdMatrix34.FromHmdMatrix34_t(zeroPose.Value);
			}
			finally
			{
				_multiverseLocked = false;
				SetReadOnly(true);
			}
		}
	}

	/// <summary>
	/// Adds or clears only the ReadOnly bit and keeps the other attributes; a missing file is a
	/// no-op.
	/// </summary>
	public void SetReadOnly(bool set)
	{
		var lighthouseDbPath = OpenVrPathHelper.GetLighthouseDbPath();
		if (!File.Exists(lighthouseDbPath))
			return;

		if (set)
		{
			File.SetAttributes(lighthouseDbPath, File.GetAttributes(lighthouseDbPath) | FileAttributes.ReadOnly);
		}
		else
		{
			File.SetAttributes(lighthouseDbPath, File.GetAttributes(lighthouseDbPath) & ~FileAttributes.ReadOnly);
		}
	}

	/// <summary>
	/// Recursively deletes the directory that holds the lighthouse database and recreates it empty.
	/// Nothing happens if the directory is missing. If the delete succeeds but the create throws,
	/// the folder is left absent and the error is logged.
	/// </summary>
	public void DeleteLightHouseFolder()
	{
		var lighthouseDbPath = OpenVrPathHelper.GetLighthouseDbPath();
		var lighthouseDbDir = Path.GetDirectoryName(lighthouseDbPath);
		if (Directory.Exists(lighthouseDbDir)) {
			try
			{
				Directory.Delete(lighthouseDbDir, true);
				Directory.CreateDirectory(lighthouseDbDir);
			}
			catch(Exception ex)
			{
				log.Error(ex.Message, "Error on clearing lighthouse folder!");
			}
		}
	}

	/// <summary>
	/// OpenVrApi computes the pose itself here. Unlike the device variant, this one never changes
	/// the read-only bit of the lighthouse file.
	/// </summary>
	public async Task<HmdMatrix34> SetZeroPoseAndPlayAreaWithControllersAsync(ZeroPoseData data)
	{
		if (_multiverseLocked)
		{
			return null;
		}

		KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);

		lock (_multiverseLock)
		{
			try
			{
				_multiverseLocked = true;

				var zeroPose = _openVrApi.SetZeroPoseAndPlayAreaWithControllers(data?.Area, data?.Bounds);
				
				if (zeroPose is null)
					return null;
				
				return HmdMatrix34.FromHmdMatrix34_t(zeroPose.Value);
			}
			finally
			{
				_multiverseLocked = false;
			}
		}
	}

	/// <summary>
	/// Restart happens only if ProcessesService was tracking SteamVR; an untracked SteamVR is
	/// neither stopped nor restarted, but the wipe still runs. Each delay blocks the thread while
	/// the lock is held, so a latency of 2000 ms holds the lock for at least 4 s.
	/// </summary>
	public async Task<bool> SetMultiverseDataAsync(MultiverseData data)
	{
		if (_multiverseLocked)
		{
			return false;
		}

		lock (_multiverseLock)
		{
			try
			{
				int delayBetweenCommands = _settingsService.Settings.Item().MultiverseUpdateLatency;

				_multiverseLocked = true;

				bool safeToRestartSteamVR = _processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName);
				SetReadOnly(false);
				if (safeToRestartSteamVR)
				{
					StopSteamVRProc();
					// Blocking Wait is used because a lock body cannot await.
					Task.Delay(delayBetweenCommands).Wait();
				}
				DeleteLightHouseFolder();
				ClearSteamVrAppData();

				bool result = _openVrApi.SetMultiverseData(data);
				if (safeToRestartSteamVR)
				{
					Task.Delay(delayBetweenCommands).Wait();
					StartSteamVRProc();
				}
				return result;
			}
			finally
			{
				_multiverseLocked = false;
				SetReadOnly(true);
			}
		}
	}

	/// <summary>
	/// Same stop, wipe and restart sequence as SetMultiverseDataAsync, but applies ResetMultiverse
	/// instead of new data.
	/// </summary>
	public async Task<bool> ResetMultiverseData()
	{
		if (_multiverseLocked)
		{
			return false;
		}

		lock (_multiverseLock)
		{
			try
			{
				int delayBetweenCommands = _settingsService.Settings.Item().MultiverseUpdateLatency;

				_multiverseLocked = true;

				bool safeToRestartSteamVR = _processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName);
				SetReadOnly(false);
				if (safeToRestartSteamVR)
				{
					StopSteamVRProc();
					Task.Delay(delayBetweenCommands).Wait();
				}
				DeleteLightHouseFolder();
				ClearSteamVrAppData();

				bool result = _openVrApi.ResetMultiverse();
				if (safeToRestartSteamVR)
				{
					Task.Delay(delayBetweenCommands).Wait();
					StartSteamVRProc();
				}
				return result;
			}
			finally
			{
				_multiverseLocked = false;
				SetReadOnly(true);
			}
		}
	}

	/// <summary>
	/// Lists every device with the "*" pattern and picks the first whose Id contains the serial,
	/// ignoring case. It disables that device, waits RestartTrackerDelay, then enables it. Any
	/// exception is logged and gives false.
	/// </summary>
	public async Task<bool> RestartDevice(string serialNumber)
	{
		try
		{
			Devcon devcon = new(_settingsService.DevconRoot);

			// .Result blocks this thread until the device list is ready.
			var alldevice = devcon.GetDevicesAsync("*").Result;
		
			var device = alldevice.Where(d => d.Id.ToLower().Contains(serialNumber.ToLower())).FirstOrDefault();
			await devcon.DisableAsync(device);
			await Task.Delay(_settingsService.Settings.Item().RestartTrackerDelay);
			await devcon.EnableAsync(device);
			return true;
		}
		catch (Exception ex)
		{
			log.Error(ex.Message);
		}
		return false;
	}

	/// <summary>
	/// Returns LighthouseConsole's result, blocking on it. Any exception is logged through the
	/// static logger and gives false.
	/// </summary>
	public async Task<bool> ShutdownTracker(string serialNumber)
	{
		LighthouseConsole console = new();
		try
		{
			var lighthouseToolPath = OpenVrPathHelper.GetLighthouseToolPath();
			return console.ShutdownTracker(serialNumber, lighthouseToolPath).Result;
		}
		catch (Exception ex)
		{
			Log.Error(ex.Message);
		}
		return false;
	}
}
