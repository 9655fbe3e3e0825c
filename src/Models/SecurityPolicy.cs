/*
 * Holds the auto-blacklist switches and numeric limits kept in the settings, and converts them
 * into a BastionConfig in which each flag becomes 1 or 0 and each limit becomes an unsigned count.
 */
using Bastion.Firewall;

namespace BastionFirewall.Models;

/// <summary>安全策略：自动拉黑开关与限制。限制为 0 表示关闭。</summary>
public sealed class SecurityPolicy
{
    public bool AutoBlacklistEnabled { get; set; }
    public bool AutoBlacklistOnHoneypot { get; set; }
    public bool AutoBlacklistOnRateLimit { get; set; }
    public bool AutoBlacklistOnConnLimit { get; set; }
    public bool AutoBlacklistOnBlockedPort { get; set; }
    public bool BlockOutboundBlacklisted { get; set; }
    public bool AllowLoopback { get; set; }
    public bool LogBlocked { get; set; }
    public int RateLimitPer10s { get; set; }
    public int ConnLimitPerIp { get; set; }
    /// <summary>
    /// CreateDefault sets MaxBlacklistEntries to 100000 and MaxTrackedIps to 65536, while the rate
    /// and connection limits stay at 0, which turns them off.
    /// </summary>
    public int MaxBlacklistEntries { get; set; }
    public int MaxTrackedIps { get; set; }

    /// <summary>默认：自动拉黑开启、回环始终放行、记录拦截日志、限速与连接数限制关闭。</summary>
    public static SecurityPolicy CreateDefault() => new()
    {
        AutoBlacklistEnabled = true,
        AutoBlacklistOnHoneypot = true,
        AutoBlacklistOnRateLimit = true,
        AutoBlacklistOnConnLimit = true,
        AllowLoopback = true,
        LogBlocked = true,
        MaxBlacklistEntries = 100000,
        MaxTrackedIps = 65536
    };

    /// <summary>
    /// MemberwiseClone gives a full copy here because every property is a bool or an int, so
    /// editing the copy leaves the stored policy untouched.
    /// </summary>
    public SecurityPolicy Clone() => (SecurityPolicy)MemberwiseClone();

    /// <summary>
    /// policyEnabled comes from the caller, not from this class; negative limits are clamped to 0
    /// before the uint cast, so -5 becomes 0 (off) instead of wrapping to 4294967291.
    /// </summary>
    public BastionConfig ToBastionConfig(bool policyEnabled) => new()
    {
        PolicyEnabled = policyEnabled ? 1u : 0u,
        AutoBlacklistEnabled = AutoBlacklistEnabled ? 1u : 0u,
        AutoBlacklistOnHoneypot = AutoBlacklistOnHoneypot ? 1u : 0u,
        AutoBlacklistOnRateLimit = AutoBlacklistOnRateLimit ? 1u : 0u,
        AutoBlacklistOnConnLimit = AutoBlacklistOnConnLimit ? 1u : 0u,
        AutoBlacklistOnBlockedPort = AutoBlacklistOnBlockedPort ? 1u : 0u,
        BlockOutboundBlacklisted = BlockOutboundBlacklisted ? 1u : 0u,
        AllowLoopback = AllowLoopback ? 1u : 0u,
        LogBlocked = LogBlocked ? 1u : 0u,
        RateLimitPer10s = (uint)Math.Max(0, RateLimitPer10s),
        ConnLimitPerIp = (uint)Math.Max(0, ConnLimitPerIp),
        MaxBlacklistEntries = (uint)Math.Max(0, MaxBlacklistEntries),
        MaxTrackedIps = (uint)Math.Max(0, MaxTrackedIps)
    };
}
