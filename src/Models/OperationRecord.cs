using System.Globalization;

namespace BastionFirewall.Models;

/// <summary>一条用户/系统操作日志。</summary>
public sealed class OperationRecord
{
    public DateTime Time { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;

    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>operations.log 的一行：时间、操作、对象、结果，以制表符分隔。</summary>
    public string ToPersistLine() => string.Join("\t",
        Time.ToString("o", CultureInfo.InvariantCulture), CsvText.Clean(Action), CsvText.Clean(Target), CsvText.Clean(Result));

    /// <summary>读不出的行返回 null。</summary>
    public static OperationRecord? ParsePersistLine(string line)
    {
        var parts = (line ?? string.Empty).Split('\t');
        if (parts.Length != 4
            || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
            return null;
        return new OperationRecord { Time = time, Action = parts[1], Target = parts[2], Result = parts[3] };
    }

    /// <summary>列序同导出表头：时间,操作,对象,结果。</summary>
    public string ToCsvRow() => CsvText.Row(TimeText, Action, Target, Result);

    public string ToTxtRow() => $"{TimeText}  {Action}  {Target}  {Result}";
}
