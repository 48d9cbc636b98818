using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZenviVo.Models;

/// <summary>A row of the Mods tab.</summary>
public class ModPackageItem
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PackageKey { get; set; } = string.Empty;
    public string Warning { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public string Note { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>Packages that carry a warning are optional: off until the user confirms it.</summary>
    public bool IsOptional => Warning.Length > 0;
}

/// <summary>A row of the recent nicknames popup, which switches between showing and editing.</summary>
public class RecentNameItem : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _editText = string.Empty;
    private bool _isEditing;
    private bool _showError;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string EditText { get => _editText; set => Set(ref _editText, value); }
    public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    public bool ShowError { get => _showError; set => Set(ref _showError, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>A news item as the news panel shows it.</summary>
public class NewsViewItem
{
    public string Title { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public Visibility LinkVisibility => string.IsNullOrEmpty(Url) ? Visibility.Collapsed : Visibility.Visible;
}
