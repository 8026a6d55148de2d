namespace HTTPProtocol.Models;

/// <summary>
/// The station's hardware as the report sends it. Nothing fills it yet, so it goes out empty.
/// </summary>
public class HardwareInfo
{
}
