using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelvoMex.App.ViewModels.Common;

/// <summary>
/// Base for every Page-level ViewModel. Provides the small set of observable state
/// every screen needs (busy flag plus an i18n error key).
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string ErrorKey { get; set; }

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so setting the same key again
    /// never reaches OnErrorKeyUpdated.
    /// </summary>
    partial void OnErrorKeyChanged(string value) => OnErrorKeyUpdated();

    protected virtual void OnErrorKeyUpdated() { }

    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    public virtual Task OnNavigatedFromAsync() => Task.CompletedTask;
}
