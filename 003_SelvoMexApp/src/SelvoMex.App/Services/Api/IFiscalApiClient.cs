using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client de l'API fiscale : le profil fiscal, les journaux, la clôture du mois, les
/// déclarations, le personnel, les immobilisations et le calendrier - tous scopés par le tenant
/// côté serveur. Les appels lèvent <see cref="Exceptions.ApiException"/> (dont
/// `feature_not_activated` si le module fiscalité n'est pas souscrit).
/// </summary>
public interface IFiscalApiClient
{
    /// <summary>Le profil fiscal courant et son historique daté.</summary>
    Task<FiscalProfileListDto> GetProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>Enregistre le profil fiscal.</summary>
    Task<FiscalProfileListDto> SaveProfileAsync(SaveFiscalProfileRequest request, CancellationToken cancellationToken = default);

    /// <summary>Le journal des recettes du mois.</summary>
    Task<FiscalRevenueJournalDto> GetRevenueJournalAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Le journal des dépenses du mois.</summary>
    Task<FiscalExpenseJournalDto> GetExpenseJournalAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Le récapitulatif avant clôture du mois (lecture seule).</summary>
    Task<MonthClosurePreviewDto> GetClosurePreviewAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Clôture le mois.</summary>
    Task<CloseMonthResultDto> CloseMonthAsync(CloseMonthRequest request, CancellationToken cancellationToken = default);

    /// <summary>Le registre des immobilisations du tenant.</summary>
    Task<IReadOnlyList<FixedAssetDto>> GetAssetsAsync(CancellationToken cancellationToken = default);

    /// <summary>Enregistre une nouvelle immobilisation.</summary>
    Task<FixedAssetDto> CreateAssetAsync(SaveFixedAssetRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie une immobilisation.</summary>
    Task<FixedAssetDto> UpdateAssetAsync(int assetId, SaveFixedAssetRequest request, CancellationToken cancellationToken = default);

    /// <summary>Cède (ou déclare hors service) une immobilisation.</summary>
    Task<FixedAssetDto> DisposeAssetAsync(int assetId, DisposeFixedAssetRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime une immobilisation.</summary>
    Task DeleteAssetAsync(int assetId, CancellationToken cancellationToken = default);

    /// <summary>Le calendrier fiscal de l'année.</summary>
    Task<FiscalCalendarDto> GetCalendarAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Génère les échéances du calendrier sur l'intervalle demandé.</summary>
    Task<GenerateCalendarResultDto> GenerateCalendarAsync(GenerateCalendarRequest request, CancellationToken cancellationToken = default);

    /// <summary>Crée une échéance du calendrier.</summary>
    Task<FiscalEventDto> CreateEventAsync(CreateFiscalEventRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie une échéance du calendrier.</summary>
    Task<FiscalEventDto> UpdateEventAsync(int eventId, UpdateFiscalEventRequest request, CancellationToken cancellationToken = default);

    /// <summary>Marque une échéance comme faite (ou la rouvre).</summary>
    Task<FiscalEventDto> SetEventDoneAsync(int eventId, bool isDone, CancellationToken cancellationToken = default);

    /// <summary>L'ébauche de G50 de la période, sans rien écrire.</summary>
    Task<G50DraftDto> GetG50DraftAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Génère la déclaration G50.</summary>
    Task<DeclarationRowDto> GenerateG50Async(GenerateG50Request request, CancellationToken cancellationToken = default);

    /// <summary>Les déclarations de l'année.</summary>
    Task<IReadOnlyList<DeclarationRowDto>> GetDeclarationsAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Marque la déclaration comme déposée.</summary>
    Task<DeclarationRowDto> MarkDeclarationFiledAsync(int declarationId, DateOnly markedOn, CancellationToken cancellationToken = default);

    /// <summary>Marque la déclaration comme payée.</summary>
    Task<DeclarationRowDto> MarkDeclarationPaidAsync(int declarationId, DateOnly markedOn, CancellationToken cancellationToken = default);

    /// <summary>Le registre du personnel.</summary>
    Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Crée un employé.</summary>
    Task<EmployeeDto> CreateEmployeeAsync(SaveEmployeeRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie un employé.</summary>
    Task<EmployeeDto> UpdateEmployeeAsync(int employeeId, SaveEmployeeRequest request, CancellationToken cancellationToken = default);

    /// <summary>Les bulletins de paie de la période.</summary>
    Task<IReadOnlyList<PayslipDto>> GetPayslipsAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Valide un bulletin de paie.</summary>
    Task<PayslipDto> ValidatePayslipAsync(ValidatePayslipRequest request, CancellationToken cancellationToken = default);

    /// <summary>Le récapitulatif social du trimestre (ou de l'année si aucun trimestre n'est donné).</summary>
    Task<SocialRecapDto> GetSocialRecapAsync(int year, int? quarter, CancellationToken cancellationToken = default);

    /// <summary>Génère la déclaration du récapitulatif social.</summary>
    Task<DeclarationRowDto> GenerateSocialRecapAsync(GenerateSocialRecapRequest request, CancellationToken cancellationToken = default);

    /// <summary>L'estimation IRG de l'année.</summary>
    Task<FiscalEstimateDto> GetEstimateAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>La simulation IRG selon les paramètres choisis (aucun effet sur la déclaration).</summary>
    Task<FiscalEstimateDto> SimulateEstimateAsync(SimulateEstimateRequest request, CancellationToken cancellationToken = default);

    /// <summary>Le récapitulatif CASNOS de l'année.</summary>
    Task<CasnosDto> GetCasnosAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Génère la déclaration CASNOS de l'année.</summary>
    Task<CasnosDto> GenerateCasnosAsync(GenerateCasnosRequest request, CancellationToken cancellationToken = default);

    /// <summary>Saisit les paiements CASNOS de l'année.</summary>
    Task<CasnosDto> PayCasnosAsync(int year, PayCasnosRequest request, CancellationToken cancellationToken = default);

    /// <summary>Les déclarations annuelles de l'année.</summary>
    Task<AnnualDeclarationSetDto> GetAnnualDeclarationsAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Génère une déclaration annuelle.</summary>
    Task<DeclarationRowDto> GenerateAnnualAsync(GenerateAnnualRequest request, CancellationToken cancellationToken = default);

    /// <summary>Le référentiel fiscal complet.</summary>
    Task<TaxReferentialDto> GetReferentialAsync(bool includeClosed, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un paramètre fiscal daté.</summary>
    Task<TaxParameterRowDto> SaveTaxParameterAsync(SaveTaxParameterRequest request, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un barème IRG annuel.</summary>
    Task<int> SaveAnnualScaleAsync(SaveIrgScaleRequest request, CancellationToken cancellationToken = default);

    /// <summary>Importe un barème IRG des salaires.</summary>
    Task<int> ImportSalaryScaleAsync(ImportIrgSalaryScaleRequest request, CancellationToken cancellationToken = default);

    /// <summary>La synthèse fiscale de l'année.</summary>
    Task<FiscalDashboardDto> GetFiscalDashboardAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Le contenu de l'export comptable sur une période.</summary>
    Task<FiscalExportContentDto> GetExportContentAsync(DateOnly from, DateOnly until, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un export comptable.</summary>
    Task<ExportBatchRowDto> RecordExportAsync(RecordExportRequest request, CancellationToken cancellationToken = default);

    /// <summary>L'historique des exports comptables de l'année.</summary>
    Task<IReadOnlyList<ExportBatchRowDto>> ListExportsAsync(int year, CancellationToken cancellationToken = default);
}
