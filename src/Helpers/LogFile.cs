using System.Text;
using BastionFirewall.Services;

namespace BastionFirewall.Helpers;

/// <summary>程序诊断日志：数据目录下的 app.log，逐行追加带时间戳的文本，从不抛出异常。</summary>
public static class LogFile
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(AppPaths.Root, "app.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
            // 日志写不进去时不影响业务
        }
    }
}
