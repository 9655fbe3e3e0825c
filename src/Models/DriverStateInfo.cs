namespace BastionFirewall.Models;

/// <summary>驱动服务状态（服务控制管理器 + 设备）。</summary>
public sealed class DriverStateInfo
{
    public bool ServiceInstalled { get; set; }
    public bool Running { get; set; }
    public bool DeviceAvailable { get; set; }
    /// <summary>SERVICE_* 启动类型：2 自动，3 手动，4 禁用，0/1 引导/系统。</summary>
    public uint StartType { get; set; }
    public string? ImagePath { get; set; }
    public string? DisplayName { get; set; }
    public string? ErrorMessage { get; set; }

    public string StartTypeText => StartType switch
    {
        0u => "引导启动",
        1u => "系统启动",
        2u => "自动启动",
        3u => "手动启动",
        4u => "已禁用",
        _ => "未知"
    };

    /// <summary>一行状态说明。</summary>
    public string Summary
    {
        get
        {
            if (!string.IsNullOrEmpty(ErrorMessage)) return "状态查询失败：" + ErrorMessage;
            if (!ServiceInstalled) return "驱动服务未安装";
            if (!Running) return "驱动服务已停止（" + StartTypeText + "）";
            return DeviceAvailable ? "驱动运行中，设备可用（" + StartTypeText + "）" : "驱动运行中，设备不可用";
        }
    }
}
