/*
 * Stores one allowed port; a description containing '|' still reads back, because AddPorts splits
 * an export line only at its first bar.
 */
namespace BastionFirewall.Models;

/// <summary>一个放行端口。</summary>
public sealed class PortRecord
{
    public int Port { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>manual / import / auto</summary>
    public string Origin { get; set; } = string.Empty;

    /// <summary>导出行“端口|说明”，ConfigStore.AddPorts 可原样读回。</summary>
    public string ToExportLine() => Port + "|" + Description;
}
