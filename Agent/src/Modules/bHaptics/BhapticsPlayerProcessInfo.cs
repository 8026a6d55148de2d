/*
 * Holds one process watcher for the haptics player, created lazily and shared by all callers, plus
 * the lookup of the player's executable. The lookup prefers the per-user LocalApplicationData
 * install and falls back to the fixed Program Files (x86) location.
 */
using System;
using System.IO;
using HTTPProtocol.Helpers;

namespace Agent.Modules.bHaptics;

public class BhapticsPlayerProcessInfo
{
    public const string BhapticsPlayerName = "BhapticsPlayer";
    private static readonly object _lock = new();
    private static AppProcessWatcher _instance;

    public static AppProcessWatcher Instance
    {
        get
        {
            if (_instance != null)
                return _instance;

            lock (_lock)
            {
                // Checked again under the lock so that two threads racing past the first check
                // create only one watcher.
                if (_instance == null)
                {
                    _instance = new AppProcessWatcher(GetBhapticsPlayerPath);
                }
            }

            return _instance;
        }
    }

    private static string NewInstallLocation
    {
        get => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\bHapticsPlayer";
    }

    private static string OldInstallLocation
    {
        get => "C:\\Program Files (x86)\\bHapticsPlayer";
    }

    private static string GetBhapticsPlayerPath(string installLocation)
    {
        return Path.Combine(installLocation, "BhapticsPlayer.exe");
    }

    public static string GetBhapticsPlayerPath()
    {
        if (Directory.Exists(NewInstallLocation) && File.Exists(GetBhapticsPlayerPath(NewInstallLocation)))
            return GetBhapticsPlayerPath(NewInstallLocation);

        // The fallback path is returned without checking that the file exists.
        return GetBhapticsPlayerPath(OldInstallLocation);
    }
}
