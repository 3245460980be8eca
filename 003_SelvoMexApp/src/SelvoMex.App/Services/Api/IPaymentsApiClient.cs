using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des encaissements du patient : reste à recouvrer, enregistrement et annulation des
/// paiements, débiteurs et échéanciers. Les appels lèvent <see cref="Exceptions.ApiException"/> (dont
/// `feature_not_activated` si le module n'est pas souscrit).
/// </summary>
public interface IPaymentsApiClient
{
    /// <summary>
    /// Le reste à recouvrer et l'historique des encaissements du patient, optionnellement borné
    /// par une plage de dates.
    /// </summary>
    Task<PatientReceivableDto> GetPatientReceivableAsync(int patientId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un encaissement.</summary>
    Task<RecordPaymentResultDto> RecordPaymentAsync(RecordPaymentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Annule un encaissement.</summary>
    Task<RecordPaymentResultDto> ReversePaymentAsync(int paymentId, CancellationToken cancellationToken = default);

    /// <summary>Suivi des débiteurs, éventuellement filtré par tranche d'ancienneté et par recherche.</summary>
    Task<DebtorListDto> GetDebtorsAsync(DebtAgeBucket? bucket = null, string? search = null,
        CancellationToken cancellationToken = default);

    /// <summary>Crée un échéancier de paiement.</summary>
    Task<PaymentScheduleDto> CreateScheduleAsync(CreateScheduleRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Clôture l'échéancier d'un patient.</summary>
    Task CloseScheduleAsync(int patientId, CancellationToken cancellationToken = default);
}
