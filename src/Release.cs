/// <summary>
/// Fixed title, version, data folder name and the nine-port loopback range the launcher tries.
/// </summary>
internal static class Release
{
    public const string Title = "DerpyDinoHunter";
    public const string Version = "0.100";
    public const string AppId = "PrimevalTrace";
    public const int PortStart = 47731;
    public const int PortEnd = 47739;
}
