namespace Agent.Models.SteamVR;

/// <summary>SteamVR's calibration files as the venue shares them: their whole text.</summary>
public class MultiverseData
{
    /// <summary>lighthouse/lighthousedb.json: the base stations and their universes.</summary>
    public string LighthouseDb { get; set; }

    /// <summary>chaperone_info.vrchap: the zero pose and play area of each universe.</summary>
    public string ChaperoneInfo { get; set; }
}
