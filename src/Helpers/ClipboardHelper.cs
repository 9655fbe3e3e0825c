using System.Windows;

namespace BastionFirewall.Helpers;

/// <summary>
/// 剪贴板写入：剪贴板被其他程序占用时稍等重试。
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// Tries a few times on the UI thread; false when the clipboard still refuses the text.
    /// </summary>
    public static async Task<bool> SetTextAsync(string? text)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch
            {
                await Task.Delay(100);
            }
        }
        return false;
    }
}
