/*
 * Immutable record holding the waiting queue's warning and danger thresholds, in minutes.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record WaitingQueueSettingsDto(
    int WarningThresholdMinutes,
    int DangerThresholdMinutes
);
