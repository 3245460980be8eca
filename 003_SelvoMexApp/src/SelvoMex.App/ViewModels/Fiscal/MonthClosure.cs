/*
 * View model for the monthly closure dialog. OpenAsync stores the year and month, opens the dialog
 * and fills the totals, variance, scope and pending dotation rows from the server's closure
 * preview. ConfirmAsync then sends a close request for that same stored month. Server refusals
 * arrive as ApiException and are shown in ErrorText while the dialog stays open. OpenPayments
 * closes the dialog and asks, through the messenger, for navigation to the payments view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
namespace SelvoMex.App.ViewModels.Fiscal;
/// <summary>Dialogue de clôture mensuelle : totaux, portée + liste des dotations en attente.
/// Le Server reste le décideur de la clôture.</summary>
public sealed partial class MonthClosureDialogViewModel(IFiscalApiClient fiscal, IMessenger messenger, LocalizationService localization, ILogger<MonthClosureDialogViewModel> logger) : ViewModelBase
{
	[ObservableProperty]
	public partial bool IsOpen { get; set; }

	[ObservableProperty]
	public partial string Title { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string PaymentsText { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string AutoRevenueText { get; set; } = string.Empty;

	[ObservableProperty]
	public partial bool IsBalanced { get; set; }

	[ObservableProperty]
	public partial string VarianceText { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ScopeText { get; set; } = string.Empty;

	[ObservableProperty]
	public partial ObservableCollection<FiscalTotalRow> PendingDotations { get; set; } = [];

	[ObservableProperty]
	public partial bool HasPendingDotations { get; set; }

	[ObservableProperty]
	public partial string ErrorText { get; set; } = string.Empty;

	/// <summary>
	/// These are set only by OpenAsync. ConfirmAsync sends them, so the dialog must be opened
	/// first.
	/// </summary>
	private int _year;
	private int _month;

	public event EventHandler? Closed;

	[RelayCommand]
	private async Task ConfirmAsync()
	{
		IsBusy = true;
		ErrorText = string.Empty;
		try
		{
			// Only ApiException is caught. Any other exception propagates, and finally still
			// clears IsBusy.
			await fiscal.CloseMonthAsync(new CloseMonthRequest(_year, _month));
			// The dialog is hidden and Closed is raised only after the server has accepted the
			// closure.
			IsOpen = false;
			Closed?.Invoke(this, EventArgs.Empty);
			LogMonthClosed(_year, _month);
		}
		catch (ApiException ex)
		{
			ErrorText = localization.Describe(ex);
			LogClosureRefused(_year, _month, ex.ErrorCode);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void OpenPayments()
	{
		IsOpen = false;
		messenger.Send(new FiscalNavigationMessage(FiscalTarget.Payments));
	}

	[RelayCommand]
	private void Cancel() => IsOpen = false;

	public async Task OpenAsync(int year, int month)
	{
		_year = year;
		_month = month;
		ErrorText = string.Empty;
		// The month name and year use the current culture. An invalid month makes DateOnly throw
		// before IsOpen is set.
		Title = localization.GetFormattedString("Fiscal_Closure_Title", new DateOnly(year, month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture));
		// The dialog becomes visible before the preview arrives, with IsBusy covering the load. If
		// the load fails, Apply is skipped and values from any earlier opening remain.
		IsOpen = true;
		IsBusy = true;
		try
		{
			Apply(await fiscal.GetClosurePreviewAsync(year, month));
		}
		catch (ApiException ex)
		{
			ErrorText = localization.Describe(ex);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private void Apply(MonthClosurePreviewDto preview)
	{
		PaymentsText = MoneyFormat.FromCentimes(preview.PaymentsCts);
		AutoRevenueText = MoneyFormat.FromCentimes(preview.AutoRevenueCts);
		// The dialog counts as balanced only when there is zero variance and the server also
		// reports the month as closable.
		IsBalanced = preview.VarianceCts == 0 && preview.IsClosable;
		VarianceText = preview.VarianceCts == 0 ? string.Empty : localization.GetFormattedErrorMessage("ERR_M15_05", MoneyFormat.FromCentimes(preview.VarianceCts));
		// ERR_M15_04 applies only to a non-closable month with zero variance. A nonzero variance
		// is reported through VarianceText instead.
		if (!preview.IsClosable && preview.VarianceCts == 0)
		{ErrorText = localization.GetErrorMessage("ERR_M15_04");}
		ScopeText = localization.GetFormattedString("Fiscal_Closure_Scope", preview.RevenueCount, preview.ExpenseCount);
		// A new collection replaces the old one, with each label's text direction resolved from
		// its content.
		var rows = new ObservableCollection<FiscalTotalRow>();
		foreach (var d in preview.PendingDotations)
		{rows.Add(new(d.Label, BidiText.ResolveFlowDirection(d.Label), MoneyFormat.FromCentimes(d.AmountCts), string.Empty));}
		PendingDotations = rows;
		HasPendingDotations = rows.Count > 0;
	}

	[LoggerMessage(EventId = 6521, Level = LogLevel.Information, Message = "Mois {Year}-{Month} clos depuis le poste")]
	private partial void LogMonthClosed(int year, int month);

	[LoggerMessage(EventId = 6522, Level = LogLevel.Warning, Message = "Clôture {Year}-{Month} refusée par le Server ({ErrorCode})")]
	private partial void LogClosureRefused(int year, int month, string errorCode);
}
