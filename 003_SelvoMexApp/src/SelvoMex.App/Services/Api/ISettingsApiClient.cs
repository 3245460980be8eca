using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>Client des endpoints `/settings`, `/sequences` et `/me/preferences` (sans appels métier ailleurs).</summary>
public interface ISettingsApiClient
{
    /// <summary>Charge l'identité du cabinet + le numéro de série lecture seule.</summary>
    Task<CabinetIdentityDto> GetCabinetIdentityAsync(CancellationToken cancellationToken = default);

    /// <summary>Sauvegarde l'identité du cabinet (réservé Admin).</summary>
    Task<CabinetIdentityDto> SaveCabinetIdentityAsync(SaveCabinetIdentityRequest request, CancellationToken cancellationToken = default);

    /// <summary>Charge le logo du cabinet (octets bruts).</summary>
    Task<byte[]> GetCabinetLogoAsync(CancellationToken cancellationToken = default);

    /// <summary>Upload le logo (PNG 512×512 généré poste-side).</summary>
    Task<CabinetLogoDto> UploadCabinetLogoAsync(byte[] content, string fileName, CancellationToken cancellationToken = default);

    /// <summary>Liste des compteurs (lecture pour l'affichage prochain numéro).</summary>
    Task<IReadOnlyList<SequenceDto>> GetSequencesAsync(CancellationToken cancellationToken = default);

    /// <summary>Charge les préférences des rappels (réservé Admin).</summary>
    Task<ReminderSettingsDto> GetReminderSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Sauvegarde les préférences des rappels (réservé Admin).</summary>
    Task<ReminderSettingsDto> SaveReminderSettingsAsync(SaveReminderSettingsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Préférences propres au compte courant.</summary>
    Task<UserPreferencesDto> GetPreferencesAsync(CancellationToken cancellationToken = default);

    /// <summary>Sauvegarde les préférences propres au compte courant.</summary>
    Task<UserPreferencesDto> SavePreferencesAsync(SaveUserPreferencesRequest request, CancellationToken cancellationToken = default);

    /// <summary>Liste les actes du catalogue.</summary>
    Task<IReadOnlyList<DentalActListItemDto>> ListActsAsync(string? search = null, ActCategory? category = null, CancellationToken cancellationToken = default);

    /// <summary>Suggère un code 3 lettres pour une catégorie.</summary>
    Task<string> SuggestActCodeAsync(ActCategory category, CancellationToken cancellationToken = default);

    /// <summary>Crée un acte.</summary>
    Task<DentalActListItemDto> CreateActAsync(SaveDentalActRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un acte.</summary>
    Task<DentalActListItemDto> UpdateActAsync(int actId, SaveDentalActRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime / désactive un acte.</summary>
    Task DeleteActAsync(int actId, CancellationToken cancellationToken = default);

    /// <summary>Import CSV des médicaments (Option A LAN-ready).</summary>
    Task<MedicationImportResultDto> ImportMedicationsAsync(byte[] content, string fileName, CancellationToken cancellationToken = default);

    /// <summary>Remet le logo du cabinet à zéro (réservé Admin). Le cabinet retombe sur l'image neutre.</summary>
    Task<CabinetIdentityDto> RemoveCabinetLogoAsync(CancellationToken cancellationToken = default);
}
