namespace BastionFirewall.Models;

/// <summary>授权状态快照，由 LicenseService.Refresh 生成。</summary>
public sealed class LicenseState
{
    public string MachineCode { get; set; } = string.Empty;
    public bool Authorized { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public bool TrialExpired { get; set; }
    public int TrialDaysLeft { get; set; }

    /// <summary>已授权，或试用未到期。</summary>
    public bool AllowProtection => Authorized || !TrialExpired;
}
