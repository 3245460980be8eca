/*
 * Drives a full-screen overlay dialog that creates, edits or disposes of a fixed asset through the
 * fiscal API client. Each of the three Open methods resets the fields, the private asset id and
 * the disposal flag, then opens the dialog. SaveAsync reads that state to choose between a
 * dispose, update or create call. Amounts travel as whole centimes, parsed from the amount text
 * before sending. On success the dialog closes and raises Saved; an ApiException keeps it open
 * with a localized message and logs the error code.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Édition d'une immobilisation et cession (M15-27, X-lite) — modale sous forme d'overlay plein
/// écran. Trois modes : création, édition, cession. Les valeurs sont
/// transportées en centimes entiers (invariant monétaire) ; les codes d'erreur serveur sont
/// traduits via <see cref="LocalizationService.Describe(SelvoMex.App.Services.Api.ApiException)" />
/// . L'amortissement dérogatoire est hors MVP (R.18).
/// </summary>
public sealed partial class FixedAssetDialogViewModel : ViewModelBase
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<FixedAssetDialogViewModel> _logger;
    /// <summary>
    /// Null means create mode. OpenForEdit and OpenForDisposal set it to the asset's id, and
    /// SaveAsync relies on it in disposal mode.
    /// </summary>
    private int? _assetId;
    /// <summary>
    /// Private copy of the disposal choice that SaveAsync branches on. It is kept alongside
    /// IsDisposalMode, which is the observable counterpart.
    /// </summary>
    private bool _isDisposal;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private bool isDisposalMode;
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string label = string.Empty;
    [ObservableProperty] private DateOnly? acquisitionDate;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private string durationText = string.Empty;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private DateOnly? disposalDate;
    [ObservableProperty] private string errorText = string.Empty;

    /// <param name="fiscal">Client fiscal.</param>
    /// <param name="localization">Service de localisation.</param>
    /// <param name="clock">Horloge — la date du jour fait foi pour les défauts de date.</param>
    /// <param name="logger">Journal.</param>
    public FixedAssetDialogViewModel(
        IFiscalApiClient fiscal, LocalizationService localization, IClock clock,
        ILogger<FixedAssetDialogViewModel> logger)
    {
        // Only the clock is null-checked here; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _localization = localization;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Levé après une création, une modification ou une cession enregistrée.</summary>
    public event EventHandler? Saved;

    /// <summary>Ouvre le dialogue en mode création, date d'acquisition = aujourd'hui.</summary>
    public void OpenForCreate()
    {
        _assetId = null;
        _isDisposal = false;
        IsDisposalMode = false;
        Title = _localization.GetString("Fiscal_Assets_CreateTitle");
        Label = string.Empty;
        AcquisitionDate = _clock.Today;
        AmountText = string.Empty;
        // Duration defaults to five years, held as text and parsed later by SaveAsync.
        DurationText = "5";
        Notes = string.Empty;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    /// <summary>Ouvre le dialogue en mode édition d'une immobilisation.</summary>
    /// <param name="asset">Immobilisation à éditer.</param>
    public void OpenForEdit(FixedAssetDto asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        _assetId = asset.Id;
        _isDisposal = false;
        IsDisposalMode = false;
        Title = _localization.GetString("Fiscal_Assets_EditTitle");
        Label = asset.Label;
        AcquisitionDate = asset.AcquisitionDate;
        // Shows the stored centimes as editable amount text, which SaveAsync parses back into
        // centimes.
        AmountText = MoneyFormat.FromCentimes(asset.AcquisitionValueCts);
        DurationText = asset.DurationYears.ToString(CultureInfo.InvariantCulture);
        Notes = asset.Notes ?? string.Empty;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    /// <summary>Ouvre le dialogue en mode cession d'une immobilisation.</summary>
    /// <param name="asset">Immobilisation à céder.</param>
    public void OpenForDisposal(FixedAssetDto asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        _assetId = asset.Id;
        _isDisposal = true;
        IsDisposalMode = true;
        Title = _localization.GetFormattedString("Fiscal_Assets_DisposeTitle", asset.Label);
        Label = asset.Label;
        // Disposal mode resets only the title, label, disposal date and error. The acquisition
        // fields keep whatever the last open left, and SaveAsync does not read them in this mode.
        DisposalDate = _clock.Today;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            if (_isDisposal)
            {
                // A null date shows the same error code as an unparseable amount, and nothing is
                // sent.
                if (DisposalDate is not { } disposalDate)
                {
                    ErrorText = _localization.GetErrorMessage("ERR_M15_14");
                    return;
                }

                // The id is set here whenever this branch runs, because OpenForDisposal, the only
                // place that sets the disposal flag to true, also assigns it.
                await _fiscal.DisposeAssetAsync(_assetId!.Value, new DisposeFixedAssetRequest(disposalDate));
            }
            else
            {
                if (!PaymentText.TryParseAmountCts(AmountText, out long acquisitionCts))
                {
                    ErrorText = _localization.GetErrorMessage("ERR_M15_14");
                    return;
                }

                // The parse result is ignored, so empty or non-integer text such as "5,5" sends a
                // duration of 0 in the request.
                int.TryParse(DurationText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int durationYears);
                // No client-side check is made on the label or on the nullable acquisition date
                // before sending.
                var request = new SaveFixedAssetRequest(
                    Label, AcquisitionDate, acquisitionCts, durationYears, Notes);
                // The presence of an id selects update over create.
                if (_assetId is { } id)
                {
                    await _fiscal.UpdateAssetAsync(id, request);
                }
                else
                {
                    await _fiscal.CreateAssetAsync(request);
                }
            }

            // Reached only when the API call returned without throwing. The validation returns
            // above skip it and keep the dialog open.
            IsOpen = false;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            // Exceptions of other types are not caught here and propagate out of the command after
            // the finally block runs.
            ErrorText = _localization.Describe(exception);
            LogSaveRefused(exception.ErrorCode);
        }
        finally
        {
            // Runs on every exit, including the validation returns, so the busy state is always
            // cleared.
            IsBusy = false;
        }
    }

    /// <summary>
    /// No fields are cleared on cancel; the next Open call resets them.
    /// </summary>
    [RelayCommand]
    private void Cancel() => IsOpen = false;

    /// <summary>
    /// Source-generated log method that records only the server error code, not the form contents.
    /// </summary>
    [LoggerMessage(EventId = 6524, Level = LogLevel.Warning,
        Message = "Écriture d'immobilisation refusée ({ErrorCode})")]
    private partial void LogSaveRefused(string errorCode);
}
