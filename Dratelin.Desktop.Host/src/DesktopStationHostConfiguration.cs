namespace Dratelin.Desktop.Host;

/// <summary>Paths for bundled WPF UI assets and station-local data.</summary>
/// <param name="CloudApiBaseUrl">Enrollment/sync API root.</param>
/// <param name="DevToolsEnabled">Diagnostic modes only: lets the WebView2 developer tools open.</param>
public sealed record DesktopStationHostConfiguration(
    string UiAssetsDirectory,
    string StationDataDirectory,
    bool BlockAllExternalNetworkRequests = false,
    string? AllowedCloudOrigin = null,
    string? CloudApiBaseUrl = null,
    bool DevToolsEnabled = false);
