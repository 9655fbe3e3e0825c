using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BastionFirewall.ViewModels;

/// <summary>
/// 视图模型基类：属性变更通知。
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged; returns false when the value is unchanged.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// 页面视图模型：导航到该页时加载数据。
/// </summary>
public interface IPageViewModel
{
    void OnNavigatedTo();
}

/// <summary>
/// 导航栏的一项：键、标题、图标与页面视图模型。
/// </summary>
public sealed class NavItem
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Glyph { get; set; } = string.Empty;
    public object Page { get; set; }
}
