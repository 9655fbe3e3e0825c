/*
 * Carries an operation's outcome to its caller; Ok and Fail are the only ways to build one, and a
 * null message is stored as an empty string.
 */
namespace BastionFirewall.Models;

/// <summary>一次操作的结果：是否成功与给用户看的说明。</summary>
public sealed class OperationResult
{
    private OperationResult(bool success, string? message)
    {
        Success = success;
        Message = message ?? string.Empty;
    }

    public bool Success { get; }
    public string Message { get; }

    public static OperationResult Ok(string message) => new(true, message);
    public static OperationResult Fail(string? message) => new(false, message);
}
