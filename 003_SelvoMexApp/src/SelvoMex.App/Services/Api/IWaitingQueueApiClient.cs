using SelvoMex.Domain.Contracts.WaitingQueue;

namespace SelvoMex.App.Services.Api;

/// <summary>API operations for the reception waiting queue.</summary>
public interface IWaitingQueueApiClient
{
    /// <summary>Gets one waiting queue day; the current day when <paramref name="entryDate"/> is <see langword="null"/>.</summary>
    Task<WaitingQueueDayDto> GetDayAsync(DateOnly? entryDate = null, CancellationToken cancellationToken = default);

    /// <summary>Adds a patient with a new ticket number and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> AddAsync(AddWaitingQueueEntryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Calls a patient (Waiting to Called) and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> CallAsync(int entryId, CancellationToken cancellationToken = default);

    /// <summary>Changes one patient's status and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> ChangeStatusAsync(int entryId, ChangeWaitingStatusRequest request, CancellationToken cancellationToken = default);

    /// <summary>Flags or unflags an emergency and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> ChangeEmergencyAsync(int entryId, ChangeWaitingEmergencyRequest request, CancellationToken cancellationToken = default);

    /// <summary>Applies drag &amp; drop reordering of the waiting column and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> ReorderAsync(ReorderWaitingQueueRequest request, CancellationToken cancellationToken = default);

    /// <summary>Settles a patient's consultation revenue and returns the refreshed day.</summary>
    Task<WaitingQueueDayDto> SettleAsync(SettleWaitingQueueRequest request, CancellationToken cancellationToken = default);

    /// <summary>Caller-assist lookup for the add-to-queue dialog (exact card match, most recent waiting appointment).</summary>
    Task<WaitingQueueAddContext> GetAddContextAsync(int patientId, CancellationToken cancellationToken = default);
}
