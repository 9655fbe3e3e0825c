using System.Security.Cryptography;

namespace BastionFirewall.Models;

/// <summary>HTTP 白名单采集配置。</summary>
public sealed class CollectorConfig
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 18080;
    /// <summary>采集 Token（/c/collect.js、/api/collect）。</summary>
    public string Token { get; set; } = CreateToken();
    /// <summary>加白接口 Token（/api/whitelist），为空时接口不可用。</summary>
    public string ApiToken { get; set; } = string.Empty;
    /// <summary>采集代码中的主机名，为空时用本机 LAN IP。</summary>
    public string PublicHost { get; set; } = string.Empty;
    public bool TrustXForwardedFor { get; set; }
    public bool PublicOnly { get; set; }

    /// <summary>字段均为值或字符串，逐字段复制即为深拷贝。</summary>
    public CollectorConfig Clone() => (CollectorConfig)MemberwiseClone();

    /// <summary>32 位随机十六进制字符。</summary>
    public static string CreateToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
