using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
/// <summary>
/// Subclasses supply Initialize for when a screen opens and OnNavigatedFrom for when it is left.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    #region Properties
    private bool _showCapsLockWarning;
    private bool _showLoading;
    private bool _showUITimer;

    /// <summary>
    /// Gets or sets whether to show caps lock warning
    /// </summary>
    public virtual bool ShowCapsLockWarning
    {
        get => _showCapsLockWarning;
        set
        {
            // The change is announced on every assignment, even when the value is unchanged. An
            // override that bypasses this setter must raise PropertyChanged itself.
            _showCapsLockWarning = value;
            OnPropertyChanged(nameof(ShowCapsLockWarning));
        }
    }

    /// <summary>
    /// Gets or sets whether to show loading indicator
    /// </summary>
    public virtual bool ShowLoading
    {
        get => _showLoading;
        set
        {
            _showLoading = value;
            OnPropertyChanged(nameof(ShowLoading));
        }
    }

    /// <summary>
    /// Gets or sets whether to show UI Timer
    /// </summary>
    public virtual bool ShowUITimer
    {
        get => _showUITimer;
        set
        {
            _showUITimer = value;
            OnPropertyChanged(nameof(ShowUITimer));
        }
    }

    #endregion
    #region Header
    /// <summary>
    /// The header starts shown, while the other three flags start false.
    /// </summary>
    private bool _showHeader = true;

    /// <summary>
    /// Gets or sets whether to show header
    /// </summary>
    public bool ShowHeader
    {
        get => _showHeader;
        set
        {
            _showHeader = value;
            OnPropertyChanged(nameof(ShowHeader));
        }
    }
    #endregion
    #region Events

    /// <summary>
    /// Property Changed Event
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Called when Property is changed
    /// </summary>
    /// <param name="propertyName">Property name</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // The event is read once here, so with no subscribers the notification is simply skipped.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region Methods
    /// <summary>
    /// Initialize ViewModel
    /// </summary>
    public abstract void Initialize();

    /// <summary>
    /// Cleanup ViewModel
    /// </summary>
    public abstract void OnNavigatedFrom();
    #endregion
}
}
