using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

// Запрос предпечатного просмотра редакции: тип, источник данных, язык и
// необязательные параметры печати. Без номера порядкового учёта и без записи
// «печатали» — фиксируются формированием, а не просмотром
// (Blueprint/09-formats.md §3.1).
public sealed record DocumentPreviewRequest(
	DocumentType Type,
	int SourceId,
	Language Language,
	DocumentParametersDto? Parameters = null);
