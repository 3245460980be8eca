/*
 * Turns G50 return lines into display rows, with money amounts formatted from centimes.
 */
using System.Globalization;
using System.Windows;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
namespace SelvoMex.App.ViewModels.Fiscal;
public sealed record G50RubricRow(string RubricCode, string Label, string BaseText, string RateText, string AmountText, bool IsEditable)
{
	public static G50RubricRow From(G50LineDto dto)
	{
		ArgumentNullException.ThrowIfNull(dto);
		// A zero base shows as blank and a null rate shows as blank, but the amount is always
		// formatted. The rate is written invariantly with "0.#", so 5.5 gives "5.5 %" and 20 gives
		// "20 %".
		return new(dto.RubricCode, dto.LabelFr, dto.BaseCts == 0 ? string.Empty : MoneyFormat.FromCentimes(dto.BaseCts), dto.RatePercent is { } r ? string.Create(CultureInfo.InvariantCulture, $"{r:0.#} %") : string.Empty,
			MoneyFormat.FromCentimes(dto.AmountCts), dto.IsEditable);
	}
}
