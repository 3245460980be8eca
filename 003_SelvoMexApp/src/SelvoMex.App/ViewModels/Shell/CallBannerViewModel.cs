/*
 * Shows a timed overlay banner for each PatientCall message with a nonzero patient id, playing a
 * chime and announcing the ticket number. The text first shows a neutral fallback label. An
 * asynchronous lookup then swaps in the patient's name, but only if no newer call has arrived and
 * the banner is still visible. A DispatcherTimer, restarted on each call, hides the banner after
 * BannerSeconds by the same path as the dismiss command. Language changes re-render the text while
 * the banner is visible.
 */
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Audio;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Shell;

/// <summary>
/// Bannière transitoire d'appel patient (ECR-M03-03.10/.12) affichée en superposition du shell :
/// alimentée par <see cref="PatientCall"/>, masquée d'elle-même après <see cref="BannerSeconds"/>
/// ou par son bouton de fermeture. Le nom du patient est recherché par son identifiant ;
/// le libellé neutre s'affiche d'abord, l'identité arrivant en différé.
/// </summary>
public partial class CallBannerViewModel : ViewModelBase, IRecipient<PatientCall>, IRecipient<LanguageChangedMessage>
{
    /// <summary>Durée d'affichage de la bannière (ECR-M03-03.17), en secondes.</summary>
    internal const int BannerSeconds = 10;

    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly ICallChimeService _chime;
    private readonly ICallAnnouncerService _announcer;
    private readonly ILogger<CallBannerViewModel> _logger;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Incremented on each accepted call; a lookup whose captured value no longer matches belongs
    /// to an older call and is discarded.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Null or empty selects the fallback label; only a lookup for the current call sets it.
    /// </summary>
    private string? _patientLabel;

    public CallBannerViewModel(
        IPatientsApiClient patients,
        LocalizationService localization,
        ICallChimeService chime,
        ICallAnnouncerService announcer,
        IMessenger messenger,
        ILogger<CallBannerViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _patients = patients;
        _localization = localization;
        _chime = chime;
        _announcer = announcer;
        _logger = logger;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(BannerSeconds) };
        _timer.Tick += OnTimerTick;
        messenger.Register<CallBannerViewModel, PatientCall>(this, static (recipient, message) => recipient.Receive(message));
        messenger.Register<CallBannerViewModel, LanguageChangedMessage>(this, static (recipient, message) => recipient.Receive(message));
    }

    /// <summary>Vrai pendant l'affichage de la bannière.</summary>
    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    /// <summary>Texte de l'appel, déjà mis en forme selon le libellé et, le cas échéant, le nom du patient.</summary>
    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    public void Receive(PatientCall message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A zero id is ignored entirely: no banner, chime or announcement.
        if (message.PatientId == 0)
        {
            return;
        }

        var sequence = ++_sequence;
        // Cleared before ApplyText so the previous patient's name never appears on the new call's
        // banner.
        _patientLabel = null;
        ApplyText();
        IsVisible = true;
        // Stop then Start restarts the full interval: calls at t=0 s and t=7 s hide the banner at
        // t=17 s, not t=10 s.
        _timer.Stop();
        _timer.Start();

        _chime.Play();
        _announcer.Announce(message.TicketNumber);
        LogPatientCallReceived(message.WaitingQueueEntryId);
        // Not awaited, so the fallback text is shown at once and the name follows when the lookup
        // completes.
        _ = ResolvePatientNameAsync(message.PatientId, sequence);
    }

    public void Receive(LanguageChangedMessage message)
    {
        if (IsVisible)
        {
            ApplyText();
        }
    }

    [RelayCommand]
    private void Dismiss()
    {
        _timer.Stop();
        IsVisible = false;
    }

    private async Task ResolvePatientNameAsync(int patientId, int sequence)
    {
        string label;
        try
        {
            var patient = await _patients.GetSummaryAsync(patientId);
            // Trim removes the separator when a part is empty; two empty names give an empty
            // label, which ApplyText treats as the fallback.
            label = string.Join(' ', patient.LastName, patient.FirstName).Trim();
        }
        catch (ApiException exception)
        {
            // The fallback text stays on screen; only the status code is logged.
            LogPatientNameUnresolved(exception.StatusCode);
            return;
        }

        // Call A (sequence 1) then call B (sequence 2) before A's lookup returns: A's name is
        // dropped. A dismissed banner is not updated either.
        if (sequence != _sequence || !IsVisible)
        {
            return;
        }

        _patientLabel = label;
        ApplyText();
    }

    private void ApplyText()
        => Text = string.IsNullOrEmpty(_patientLabel)
            ? _localization.GetString("WaitingRoom_Call_BannerFallback")
            : _localization.GetFormattedString("WaitingRoom_Call_Banner", _patientLabel);

    /// <summary>
    /// Fires at most once per call, because Dismiss stops the timer.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e) => Dismiss();

    [LoggerMessage(Level = LogLevel.Debug, Message = "Banniere d'appel affichee pour l'entree de file {EntryId} (ECR-M03-03)")]
    private partial void LogPatientCallReceived(int entryId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Identite du patient appele indisponible ({StatusCode})")]
    private partial void LogPatientNameUnresolved(int statusCode);
}
