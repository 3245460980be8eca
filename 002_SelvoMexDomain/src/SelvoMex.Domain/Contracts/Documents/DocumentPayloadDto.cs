using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

// Средства данных документов. Это полные, явные переносимые состояния:
// без них строить отчёты требуется живыми сервисами, к которым у будущего
// шлюза нет доступа, — тип не переносится по проводу. Только данные синтаксиса
// документов в редакции IDocumentGateway (Plans/33-doc-generation-migration.md §2.2).
// Число — оттиск момента формирования; порядковый номер формат разделу 36
// получит отдельно, идентификатор — источник оттиска для сверки дубликата.
// Реквизиты кабинета — снимок момента формирования (09-formats.md §2.1).
// Чеки расходов (RegistryPayload) в редакцию не вошли — нормы скрыты за
// страницей 2 MVP (Notes/14-registry.md).
public sealed record DocumentPayloadDto(
	DocumentType Type,
	Language Language,
	string Number,
	bool IsDuplicate,
	int? DocumentId,
	CabinetIdentityDto Cabinet,
	PrescriptionDocumentDto? Prescription = null,
	AppointmentTicketDocumentDto? AppointmentTicket = null,
	MedicalCertificateDocumentDto? Certificate = null,
	CareSheetDocumentDto? CareSheet = null,
	PaymentTicketDocumentDto? PaymentTicket = null,
	DebtorStatementDocumentDto? DebtorStatement = null,
	QuoteDocumentDto? Quote = null,
	InvoiceDocumentDto? Invoice = null,
	WorkOrderDocumentDto? WorkOrder = null,
	StockTakeReportDocumentDto? StockTakeReport = null,
	StockPeriodReportDocumentDto? StockPeriodReport = null,
	ReportDocumentDto? Report = null,
	LedgerBookDocumentDto? LedgerBook = null,
	G50MirrorDocumentDto? G50Mirror = null,
	PayslipDocumentDto? Payslip = null,
	CasnosSheetDocumentDto? CasnosSheet = null,
	bool IsTrial = false);  // trial-watermark (см. PrescriptionDocumentDto.IsTrial)
