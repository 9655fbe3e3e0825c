namespace BastionFirewall.Helpers;

/// <summary>
/// 应用内广播：错误、页面跳转、授权提示与检查更新的请求。事件经 UiThread.Post 在 UI 线程上触发。
/// </summary>
public static class AppEvents
{
    public static event Action<string>? ErrorReported;
    public static event Action<string>? NavigationRequested;
    public static event Action? LicensePromptRequested;
    public static event Action? UpdateCheckRequested;

    public static void ReportError(string message) => UiThread.Post(() => ErrorReported?.Invoke(message));

    public static void RequestNavigation(string key) => UiThread.Post(() => NavigationRequested?.Invoke(key));

    public static void RequestLicensePrompt() => UiThread.Post(() => LicensePromptRequested?.Invoke());

    public static void RequestUpdateCheck() => UiThread.Post(() => UpdateCheckRequested?.Invoke());
}
