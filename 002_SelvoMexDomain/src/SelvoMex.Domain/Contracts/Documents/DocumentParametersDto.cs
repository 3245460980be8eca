namespace SelvoMex.Domain.Contracts.Documents;

// Параметры печати, что нужны не каждому документу. Все поля необязательны:
// пустой набор — документ без таких параметров, а не отказ формирования.
public sealed record DocumentParametersDto(
	TimeOnly? StartTime = null,
	TimeOnly? EndTime = null,
	DateOnly? From = null,
	DateOnly? To = null);
