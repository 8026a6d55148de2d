using HTTPProtocol.Models.Settings;
using Newtonsoft.Json;

namespace Agent.Modules.Settings;

/// <summary>
/// Keeps the agent's settings, read from AgentSettings.json in ConfigRoot and saved back there on
/// every update. ConfigRoot also holds the LastProcessResult files; DevconRoot holds devcon.exe.
/// </summary>
public class SettingsService
{
    public const string SettingsFileName = "AgentSettings.json";

    public SettingsService(string configRoot, string devconRoot)
    {
        ConfigRoot = configRoot;
        DevconRoot = devconRoot;
        Settings = new SettingsItem(JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(SettingsFilePath)));
    }

    public string ConfigRoot { get; }
    public string DevconRoot { get; }
    public SettingsItem Settings { get; }
    private string SettingsFilePath => Path.Combine(ConfigRoot, SettingsFileName);

    public void UpdateSettings(AgentSettings settings)
    {
        Settings.Set(settings);
        File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    public class SettingsItem
    {
        private AgentSettings _item;

        public SettingsItem(AgentSettings item) => _item = item;

        public AgentSettings Item() => _item;

        internal void Set(AgentSettings item) => _item = item;
    }
}
