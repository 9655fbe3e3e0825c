namespace BastionFirewall.Models;

/// <summary>黑/白名单中的一条 IP 记录。</summary>
public sealed class IpRecord
{
    public string Ip { get; set; } = string.Empty;
    public uint Source { get; set; }
    public DateTime AddedAt { get; set; }
    public string Note { get; set; } = string.Empty;

    public string SourceText => SourceNames.Describe(Source);

    /// <summary>来源 2~4 为驱动自动拉黑。</summary>
    public bool IsAutoBlacklisted => Source is >= 2u and <= 4u;
}
