namespace BastionFirewall.Helpers;

/// <summary>提示条种类，ToastItem.Kind 存其名称。</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error
}
