/*
 * Decides whether protection may be enabled on this machine, through either a permanent license
 * file or a time-limited trial. The constructor computes a machine code once. Both the license
 * file and the trial file are bound to that code by HMAC-SHA256 signatures whose key comes from
 * DeriveKey. The constructor calls Refresh, and ImportLicense calls it again after each successful
 * import. Refresh rebuilds the cached LicenseState under a lock: a valid license wins, and
 * otherwise the trial start is read from the trial file, or written to it on first run, and the
 * days left are computed from it.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// 永久授权：机器码绑定 + License 密钥文件。
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Both ImportLicense and TryLoadLicense use this name for the file in AppPaths.Root.
    /// </summary>
    public const string LicenseFileName = "license.keys";
    public const string TrialFileName = "trial.dat";
    /// <summary>
    /// Part of both signature payloads, and must equal the license's "product" field; changing it
    /// invalidates every issued license and saved trial file.
    /// </summary>
    public const string ProductId = "WelrenixFirewall";
    /// <summary>
    /// Counted from the first_utc value stored in the trial file.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>必须与签发工具一致。</summary>
    private const string LicenseSecret = "<LICENSE_SECRET>";

    private readonly string _machineCode;
    /// <summary>
    /// Held for the whole of Refresh, so TrialEndsUtc and _state are always set together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Refresh replaces this with a new object and does not mutate it, so a State reference a
    /// caller holds stays internally consistent.
    /// </summary>
    private LicenseState _state = new();

    public LicenseService()
    {
        // Must be computed before Refresh, because both the license and trial checks compare
        // against it.
        _machineCode = ComputeMachineCode();
        Refresh();
    }

    public string MachineCode => _machineCode;
    public LicenseState State => _state;
    public bool AllowProtection => _state.AllowProtection;
    public bool Authorized => _state.Authorized;
    public DateTime? TrialEndsUtc { get; private set; }

    public LicenseState Refresh()
    {
        lock (_gate)
        {
            var s = new LicenseState { MachineCode = _machineCode };
            TrialEndsUtc = null;

            // With a valid license the method returns early, so TrialEndsUtc stays null and
            // TrialDaysLeft keeps its default.
            if (TryLoadLicense(out var permanentMsg))
            {
                s.Authorized = true;
                s.StatusText = "已授权（永久）";
                _state = s;
                return s;
            }

            // A missing, foreign, tampered or unparsable trial file starts a new trial from now;
            // SaveTrialState only logs write errors, so a failed save leaves no start time on
            // disk.
            if (!TryLoadTrialState(out var firstUtc))
            {
                firstUtc = DateTime.UtcNow;
                SaveTrialState(firstUtc);
            }

            TrialEndsUtc = firstUtc.AddDays(TrialDays);
            var elapsed = DateTime.UtcNow - firstUtc;
            // Example: a trial started 2.5 days ago gives left = 4.5, shown as 5 days; once 7 or
            // more days have passed, left is 0 or less and the trial is marked expired.
            var left = TrialDays - elapsed.TotalDays;
            if (left <= 0)
            {
                s.TrialExpired = true;
                s.TrialDaysLeft = 0;
                s.StatusText = "未授权（试用已到期）";
            }
            else
            {
                s.TrialDaysLeft = Math.Max(1, (int)Math.Ceiling(left));
                s.StatusText = $"未授权（试用剩余 {s.TrialDaysLeft} 天）";
            }

            _state = s;
            return s;
        }
    }

    /// <summary>
    /// Reads the state from the last Refresh; reason stays null when protection is allowed and
    /// otherwise gets the decrypted prompt text.
    /// </summary>
    public bool CanEnableProtection(out string? reason)
    {
        reason = null;
        if (AllowProtection)
            return true;
        reason = LicenseTexts.UnauthorizedPrompt;
        return false;
    }

    /// <summary>
    /// The content is validated against this machine before anything is copied, so an invalid file
    /// never replaces an existing license; any exception becomes a Fail result carrying its
    /// message.
    /// </summary>
    public OperationResult ImportLicense(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return OperationResult.Fail("未选择授权文件。");
            if (!File.Exists(path))
                return OperationResult.Fail($"授权文件不存在：{path}");

            var text = File.ReadAllText(path, Encoding.UTF8);
            if (!ValidateLicenseText(text, _machineCode, out var err))
                return OperationResult.Fail($"授权文件无效：{err}");

            Directory.CreateDirectory(AppPaths.Root);
            // The copy overwrites any previous license, and Refresh then re-reads it from the app
            // folder rather than from the source path.
            File.Copy(path, Path.Combine(AppPaths.Root, LicenseFileName), overwrite: true);
            Refresh();
            Helpers.LogFile.Write($"已导入授权许可证: {path} 机器码={_machineCode}");
            return OperationResult.Ok("授权成功。");
        }
        catch (Exception ex)
        {
            Helpers.LogFile.Write($"导入授权许可证失败: {ex}");
            return OperationResult.Fail($"导入授权失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Falls back to the machine name when the registry read throws or yields nothing; the first 8
    /// bytes of the SHA-256 hash become 16 uppercase hex digits, grouped as XXXX-XXXX-XXXX-XXXX.
    /// </summary>
    private static string ComputeMachineCode()
    {
        string raw = string.Empty;
        try
        {
            var val = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null);
            raw = val?.ToString() ?? string.Empty;
        }
        catch
        {
            // ignore
        }

        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName;

        using var sha = SHA256.Create();
        // The fixed prefix and suffix are part of the hash input, so changing them changes every
        // machine code and invalidates issued licenses.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("WELRENIX-MACHINE|" + raw + "|WelrenixFirewall"));
        var sb = new StringBuilder(16);
        for (var i = 0; i < 8; i++)
            sb.Append(bytes[i].ToString("X2"));
        var code = sb.ToString();
        return code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12, 4);
    }

    /// <summary>
    /// Keeps only hex digits, uppercased: "ab12-cd34 " becomes "AB12CD34", so dashes, spaces and
    /// case do not matter when codes are compared or signed; null or whitespace gives an empty
    /// string.
    /// </summary>
    public static string NormalizeMachineCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return string.Empty;
        var sb = new StringBuilder(16);
        foreach (var ch in code)
        {
            if (Uri.IsHexDigit(ch))
                sb.Append(char.ToUpperInvariant(ch));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Signs "v1|product|normalised machine|type|issued" and returns 64 lowercase hex characters;
    /// type and issued go in verbatim, so the issuer must sign exactly the spelling written in the
    /// file.
    /// </summary>
    public static string ComputeSignature(string machine, string type, string issued)
    {
        var payload = "v1|" + ProductId + "|" + NormalizeMachineCode(machine) + "|" + type + "|" + issued;
        using var hmac = new HMACSHA256(DeriveKey());
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// SHA-256 turns the secret into the 32-byte HMAC key shared by license and trial signatures.
    /// </summary>
    private static byte[] DeriveKey()
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(LicenseSecret));
    }

    /// <summary>
    /// A missing file or any read or parse exception yields false, with the reason in message.
    /// </summary>
    private bool TryLoadLicense(out string? message)
    {
        message = null;
        try
        {
            var path = Path.Combine(AppPaths.Root, LicenseFileName);
            if (!File.Exists(path))
            {
                message = "未找到授权文件";
                return false;
            }

            var text = File.ReadAllText(path, Encoding.UTF8);
            return ValidateLicenseText(text, _machineCode, out message);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The checks run in this order: product, type, presence of issued, machine, then signature,
    /// and the first failure sets message; issued is only required to be non-empty and is not
    /// parsed as a date.
    /// </summary>
    private static bool ValidateLicenseText(string text, string machineCode, out string? message)
    {
        message = null;
        try
        {
            // Trailing commas and comments are accepted in the license JSON.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = doc.RootElement;
            var product = GetStr(root, "product");
            var machine = GetStr(root, "machine");
            var type = GetStr(root, "type");
            var issued = GetStr(root, "issued");
            var sig = GetStr(root, "sig");

            if (!string.Equals(product, ProductId, StringComparison.Ordinal))
            {
                message = "产品标识不匹配";
                return false;
            }

            if (!string.Equals(type, "permanent", StringComparison.OrdinalIgnoreCase))
            {
                message = "授权类型无效";
                return false;
            }

            if (string.IsNullOrEmpty(issued))
            {
                message = "缺少签发日期";
                return false;
            }

            if (!string.Equals(NormalizeMachineCode(machine), NormalizeMachineCode(machineCode), StringComparison.OrdinalIgnoreCase))
            {
                message = "授权与本机机器码不匹配（本机：" + machineCode + "）";
                return false;
            }

            // All three are non-null here: type matched, issued is non-empty, and a null machine
            // normalises to an empty string, which cannot match the 16-digit machine code.
            var expected = ComputeSignature(machine!, type!, issued!);
            // Lowercasing the file's sig lets uppercase hex match; a missing sig compares as an
            // empty string and fails.
            if (!string.Equals(expected, (sig ?? string.Empty).ToLowerInvariant(), StringComparison.Ordinal))
            {
                message = "授权签名校验失败";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            message = "授权文件格式错误：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns null both for a missing property and for a non-string value such as a number;
    /// TryGetProperty throws when the root is not an object, and both callers catch that.
    /// </summary>
    private static string? GetStr(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
            return null;
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    /// <summary>
    /// On every failure this returns false and leaves firstUtc as now; the signature covers the
    /// first_utc string as stored, so that text must not be reformatted.
    /// </summary>
    private bool TryLoadTrialState(out DateTime firstUtc)
    {
        firstUtc = DateTime.UtcNow;
        try
        {
            var path = Path.Combine(AppPaths.Root, TrialFileName);
            if (!File.Exists(path))
                return false;

            var text = File.ReadAllText(path, Encoding.UTF8);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var machine = GetStr(root, "machine");
            var first = GetStr(root, "first_utc");
            var sig = GetStr(root, "sig");
            if (string.IsNullOrEmpty(machine) || string.IsNullOrEmpty(first) || string.IsNullOrEmpty(sig))
                return false;
            if (!string.Equals(NormalizeMachineCode(machine), NormalizeMachineCode(_machineCode), StringComparison.OrdinalIgnoreCase))
                return false;

            var expected = ComputeTrialSignature(machine, first);
            if (!string.Equals(expected, sig.ToLowerInvariant(), StringComparison.Ordinal))
                return false;

            // RoundtripKind keeps the "Z" or offset from the round-trip format, so the conversion
            // to UTC gives back the saved instant.
            if (!DateTime.TryParse(first, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return false;
            firstUtc = dt.ToUniversalTime();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the "o" round-trip format, which TryLoadTrialState later signs and parses; building
    /// the JSON by concatenation works because the machine code, date and signature contain no
    /// quotes.
    /// </summary>
    private void SaveTrialState(DateTime firstUtc)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            var first = firstUtc.ToUniversalTime().ToString("o");
            var sig = ComputeTrialSignature(_machineCode, first);
            var json = "{\"machine\":\"" + _machineCode + "\",\"first_utc\":\"" + first + "\",\"sig\":\"" + sig + "\"}";
            File.WriteAllText(Path.Combine(AppPaths.Root, TrialFileName), json, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Helpers.LogFile.Write("保存试用状态失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The "TRIAL|" prefix differs from the license's "v1|", so a trial payload and a license
    /// payload never coincide.
    /// </summary>
    private static string ComputeTrialSignature(string machine, string first)
    {
        var payload = "TRIAL|" + ProductId + "|" + NormalizeMachineCode(machine) + "|" + first;
        using var hmac = new HMACSHA256(DeriveKey());
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
