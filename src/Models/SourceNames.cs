/*
 * Maps the numeric source codes stored on IP records to display text; any code outside 0 to 6
 * reads as unknown.
 */
namespace BastionFirewall.Models;

/// <summary>IP 来源代码的显示文字（0 手动，1 HTTP采集，2-4 自动拉黑，5 本机IP，6 导入）。</summary>
public static class SourceNames
{
    public static string Describe(uint source) => source switch
    {
        0u => "手动添加",
        1u => "HTTP采集",
        2u => "自动拉黑（蜜罐）",
        3u => "自动拉黑（限速）",
        4u => "自动拉黑（连接数）",
        5u => "本机IP",
        6u => "导入",
        _ => "未知来源"
    };
}
