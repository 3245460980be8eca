/*
 * Holds one checkable status for a status filter: the status is fixed at construction, while the
 * label and selection are observable properties that raise change notifications only when set
 * afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Statut cochable du filtre statut de la planification.
/// </summary>
public partial class AppointmentStatusFilter : ObservableObject
{
    [ObservableProperty]
    private string labelText;

    [ObservableProperty]
    private bool isSelected;

    public AppointmentStatusFilter(AppointmentStatus status, string labelText, bool isSelected)
    {
        Status = status;
        this.labelText = labelText;
        this.isSelected = isSelected;
    }

    public AppointmentStatus Status { get; }
}
