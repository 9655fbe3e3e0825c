namespace BastionFirewall.Models;

/// <summary>日志导出的 CSV 字段转义与持久化行的制表符分隔。</summary>
internal static class CsvText
{
    /// <summary>含逗号、引号或换行的字段加引号，内部引号加倍。</summary>
    public static string Field(string? value)
    {
        value ??= string.Empty;
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public static string Row(params string?[] fields) => string.Join(",", fields.Select(Field));

    /// <summary>持久化行以制表符分隔，字段内的制表符与换行换成空格。</summary>
    public static string Clean(string? value) =>
        (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
