using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    /// <summary>
    /// Seeds the demo receivables: a payment schedule, historical payments with their paired
    /// revenue entries, and one hand-stamped write-off with its audit row. Skipped when there is
    /// no demo graph or when any receivable already exists.
    /// </summary>
    private async Task SeedDemoReceivablesAsync(CancellationToken cancellationToken)
    {
        var demo = _demoGraph;
        // This pass has its own data-presence check: any existing receivable skips it.
        if (demo is null || _recomputeReceivable is null || await _db.Receivables.AnyAsync(cancellationToken))
        {
            LogDemoReceivablesSkipped();
            return;
        }

        // The builtin admin is looked up by username, from the local identity map first.
        var admin = _db.Users.Local.FirstOrDefault(u => u.Username == AdminUsername)
            ?? await _db.Users.FirstOrDefaultAsync(u => u.Username == AdminUsername, cancellationToken);
        if (admin is null)
        {
            return;
        }

        // Flush the just-created demo clinical rows first so every receivable/payment inserted below
        // resolves its FK against a real row.
        await _db.SaveChangesAsync(cancellationToken);

        // First pass: make sure every billed patient has a receivable before any payment exists.
        var receivables = new Dictionary<int, Receivable>(DemoBilledPatientIndexes.Length);

        foreach (var patientIndex in DemoBilledPatientIndexes)
        {
            var receivable = await _recomputeReceivable(
                _db, _clock, demo.Patients[patientIndex].Id, cancellationToken);
            if (receivable is not null)
            {
                receivables.Add(patientIndex, receivable);
            }
        }

        var today = _clock.Today;
        var nowUtc = _clock.UtcNow;

        // The single demo schedule, on demo patient 3.
        PaymentSchedule? demoSchedule = null;
        if (receivables.TryGetValue(3, out var scheduledReceivable))
        {
            var schedule = new PaymentSchedule
            {
                Receivable = scheduledReceivable,
                Notes = DemoScheduleNotes,
                CreatedAtUtc = nowUtc,
                CreatedByUserId = admin.Id
            };

            foreach (var (dayOffset, amount) in DemoInstallmentRows)
            {
                schedule.Installments.Add(new Installment
                {
                    DueDate = today.AddDays(dayOffset),
                    Amount = amount
                });
            }

            _db.PaymentSchedules.Add(schedule);
            demoSchedule = schedule;
        }

        // Payments are added straight through the DbSet so they can carry historical PaidAt dates.
        var paymentCount = 0;

        foreach (var (consultationIndex, daysAgo, amount, method, installmentIndex) in DemoPaymentRows)
        {
            if (!receivables.TryGetValue(consultationIndex, out var receivable))
            {
                continue;
            }

            var patient = demo.Patients[consultationIndex];
            var paidAt = today.AddDays(-daysAgo).ToDateTime(DemoPaymentTime);

            var payment = new Payment
            {
                Patient = patient,
                Receivable = receivable,
                Amount = amount,
                Method = method,
                PaidAt = paidAt,
                Installment = installmentIndex is { } i ? demoSchedule?.Installments[i] : null,
                CreatedAtUtc = nowUtc,
                CreatedByUserId = admin.Id
            };

            _db.Payments.Add(payment);

            // Paired revenue entry, hand-rolled here because this pass never calls the payment service.
            var recipientEntries = patient.Consultations.Where(c => c.Date == DateOnly.FromDateTime(paidAt))
                .Select(c => c.Practitioner).Distinct().Take(2).ToList();
            _db.RevenueEntries.Add(new RevenueEntry
            {
                EntryDate = DateOnly.FromDateTime(paidAt),
                Amount = payment.Amount,
                Method = payment.Method,
                Label = $"{patient.LastName} {patient.FirstName}",
                Patient = patient,
                Practitioner = recipientEntries.Count == 1 ? recipientEntries[0] : null,
                Payment = payment,
                CreatedAtUtc = nowUtc,
                CreatedByUserId = admin.Id
            });

            paymentCount++;
        }

        await _db.SaveChangesAsync(cancellationToken);

        // Second pass: re-derive every demo receivable's rollup from its just-committed payments.
        foreach (var patientIndex in receivables.Keys)
        {
            await _recomputeReceivable(_db, _clock, demo.Patients[patientIndex].Id, cancellationToken);
        }

        // Demo patient 2's remaining balance is written off by hand, with a matching audit row.
        if (receivables.TryGetValue(2, out var writtenOffReceivable))
        {
            var outstanding = writtenOffReceivable.OutstandingBalance;

            writtenOffReceivable.WrittenOffAmount += outstanding;
            writtenOffReceivable.Status = ReceivableStatus.WrittenOff;
            writtenOffReceivable.WrittenOffAtUtc = nowUtc.AddDays(-20);
            writtenOffReceivable.WrittenOffByUserId = admin.Id;
            writtenOffReceivable.UpdatedAtUtc = nowUtc;

            _db.AuditLogs.Add(new AuditLog
            {
                EntityType = nameof(Receivable),
                EntityId = writtenOffReceivable.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Action = WriteOffAuditAction,
                BeforeJson = AmountSnapshot(outstanding),
                AfterJson = AmountSnapshot(0m),
                UserId = admin.Id,
                OccurredAtUtc = writtenOffReceivable.WrittenOffAtUtc.Value
            });

            await _recomputeReceivable(
                _db, _clock, demo.Patients[2].Id, cancellationToken);
        }

        // Tally every still-outstanding receivable for the log line.
        var nonSettledReceivables = receivables.Values
            .Where(r => r.Status is ReceivableStatus.Open or ReceivableStatus.Overdue)
            .ToList();
        var totalOutstanding = nonSettledReceivables.Sum(r => r.OutstandingBalance);

        LogDemoReceivablesSeeded(
            receivables.Count, paymentCount, nonSettledReceivables.Count,
            totalOutstanding);
    }

    private async Task SeedDemoStockAsync(CancellationToken cancellationToken)
    {
        if (await _db.StockItems.AnyAsync(cancellationToken))
        {
            LogDemoStockSkipped();
            return;
        }

        var admin = _db.Users.Local.FirstOrDefault(u => u.Username == AdminUsername)
            ?? await _db.Users.FirstOrDefaultAsync(u => u.Username == AdminUsername, cancellationToken);
        if (admin is null)
        {
            return;
        }

        var today = _clock.Today;
        var nowUtc = _clock.UtcNow;
        var movementAt = today.ToDateTime(DemoStockTime);

        var movementCount = 0;
        foreach (var row in DemoStockRows)
        {
            var item = new StockItem
            {
                Name = row.Name,
                Category = row.Category,
                Unit = row.Unit,
                Quantity = row.Quantity,
                AlertThreshold = row.AlertThreshold,
                ExpiryDate = row.ExpiryDaysFromToday is { } days ? today.AddDays(days) : null,
                UnitCost = row.UnitCost,
                IsActive = row.IsActive,
                CreatedAtUtc = nowUtc,
                CreatedByUserId = admin.Id
            };

            _db.StockItems.Add(item);

            // Every positive starting quantity is recorded as a paired initial-adjustment movement,
            // so the ledger reads complete from day one.
            if (row.Quantity > 0)
            {
                _db.StockMovements.Add(new StockMovement
                {
                    StockItem = item,
                    Type = StockMovementType.Adjustment,
                    Quantity = row.Quantity,
                    MovedAt = movementAt,
                    Notes = StockInitialNotes,
                    CreatedAtUtc = nowUtc,
                    CreatedByUserId = admin.Id
                });
                movementCount++;
            }
        }

        LogDemoStockSeeded(DemoStockRows.Length, movementCount);
    }

    /// <summary>Seeds one demo fiscal profile (NIF/NIS/article block, micro-enterprise regime, not VAT-liable, monthly CNAS), effective from 1 January of the current year.</summary>
    private async Task SeedDemoFiscalProfileAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null || await _db.FiscalProfiles.AnyAsync(cancellationToken))
        {
            LogDemoFiscalProfileSkipped();
            return;
        }

        var today = _clock.Today;
        var effectiveFrom = new DateOnly(today.Year, 1, 1);

        _db.FiscalProfiles.Add(new FiscalProfile
        {
            BusinessName = "Cabinet dentaire Dr Amrani",
            Nif = "099816001234567",
            Nis = "0998160012345",
            TaxArticle = "16050123456",
            TaxOffice = "Centre des impôts d'Alger-Centre",
            Regime = TaxRegime.MicroEntreprise,
            IsVatLiable = false,
            EmployeeCount = 0,
            CnasPeriodicity = CnasPeriodicity.Monthly,
            EffectiveFrom = effectiveFrom,
            CreatedAtUtc = _clock.UtcNow
        });

        LogDemoFiscalProfileSeeded(effectiveFrom);
    }

    /// <summary>Three demo assets: one acquired two years ago, one acquired this year, and one older asset disposed of this year.</summary>
    private async Task SeedDemoFixedAssetsAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null || await _db.FixedAssets.AnyAsync(cancellationToken))
        {
            LogDemoFixedAssetsSkipped();
            return;
        }

        var nowUtc = _clock.UtcNow;
        var today = _clock.Today;
        var currentYear = today.Year;

        _db.FixedAssets.AddRange(
            new FixedAsset
            {
                Label = "Fauteuil dentaire Kavo",
                AcquisitionDate = new DateOnly(currentYear - 2, 3, 15),
                AcquisitionValue = 850000m,
                DurationYears = 10,
                CreatedAtUtc = nowUtc
            },
            new FixedAsset
            {
                Label = "Radio panoramique",
                AcquisitionDate = new DateOnly(currentYear, 4, 1),
                AcquisitionValue = 600000m,
                DurationYears = 5,
                CreatedAtUtc = nowUtc
            },
            new FixedAsset
            {
                Label = "Compresseur (ancien)",
                AcquisitionDate = new DateOnly(currentYear - 4, 6, 1),
                AcquisitionValue = 180000m,
                DurationYears = 5,
                DisposalDate = new DateOnly(currentYear, 2, 28),
                CreatedAtUtc = nowUtc
            });

        LogDemoFixedAssetsSeeded();
    }

    /// <summary>
    /// Seeds the demo reminders, unlinked to any entity; skipped when an unlinked reminder
    /// already exists.
    /// </summary>
    private async Task SeedDemoRemindersAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null || await _db.Reminders.AnyAsync(r => r.LinkedEntityType == null, cancellationToken))
        {
            LogDemoRemindersSkipped();
            return;
        }

        var today = _clock.Today;
        var nowUtc = _clock.UtcNow;

        foreach (var (dueDateOffset, leadDays, category, title, isDone) in DemoReminderRows)
        {
            _db.Reminders.Add(new Reminder
            {
                Category = category,
                Title = title,
                DueDate = today.AddDays(dueDateOffset),
                LeadDays = leadDays,
                IsDone = isDone,
                CreatedAtUtc = nowUtc
            });
        }

        LogDemoRemindersSeeded(DemoReminderRows.Length);
    }

    /// <summary>
    /// Seeds the demo suppliers, the spend feed, one cancelling expense/reversal pair on the
    /// inactive supplier, and the active recurring expense templates. Dates land relative to
    /// the host clock.
    /// </summary>
    private async Task SeedDemoExpensesAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null || await _db.ExpenseEntries.AnyAsync(cancellationToken))
        {
            LogDemoExpensesSkipped();
            return;
        }

        await _db.ExpenseCategories.LoadAsync(cancellationToken);
        var categoriesByLabel = _db.ExpenseCategories.Local
            .ToDictionary(c => c.LabelFr, StringComparer.Ordinal);
        if (categoriesByLabel.Count == 0)
        {
            // No expense categories: nothing to hang the demo expenses off.
            return;
        }

        var nowUtc = _clock.UtcNow;
        var today = _clock.Today;

        // Supplier mirrors, keyed by the name the expense rows below resolve on.
        var suppliersByName = new Dictionary<string, Supplier>(StringComparer.Ordinal);

        foreach (var (name, phone, isActive) in DemoSupplierRows)
        {
            var supplier = new Supplier
            {
                Name = name,
                Phone = phone,
                IsActive = isActive,
                CreatedAtUtc = nowUtc
            };
            _db.Suppliers.Add(supplier);
            suppliersByName[name] = supplier;
        }

        var demoExpenseEntries = new List<ExpenseEntry>(DemoExpenseRows.Length);

        // Spend feed rows — a row whose category is missing is skipped.
        foreach (var (daysAgo, categoryLabel, label, amountTtc, supplierName, pieceRef, isDeductible) in DemoExpenseRows)
        {
            if (!categoriesByLabel.TryGetValue(categoryLabel, out var category))
            {
                continue;
            }

            var expense = new ExpenseEntry
            {
                EntryDate = today.AddDays(-daysAgo),
                Label = label,
                AmountTtc = amountTtc,
                VatDeductible = 0m,
                ExpenseCategory = category,
                Supplier = supplierName is null ? null : suppliersByName[supplierName],
                PieceRef = pieceRef,
                IsDeductible = isDeductible,
                IsLocked = false,
                CreatedAtUtc = nowUtc
            };
            _db.ExpenseEntries.Add(expense);
            demoExpenseEntries.Add(expense);
        }

        // The one cancelling pair: a 900 order linked to the inactive supplier mirror, then its
        // negative-amount reversal dated today — the pair sums to zero.
        var cancelledOrder = new ExpenseEntry
        {
            EntryDate = today.AddDays(-77),
            Label = "Commande de fraises diamantées",
            AmountTtc = 900m,
            VatDeductible = 0m,
            ExpenseCategory = categoriesByLabel[ConsumablesCategoryLabel],
            Supplier = suppliersByName[InactiveSupplierName],
            PieceRef = "BL-FRS-4412",
            IsDeductible = true,
            CreatedAtUtc = nowUtc
        };
        _db.ExpenseEntries.Add(cancelledOrder);
        _db.ExpenseEntries.Add(new ExpenseEntry
        {
            EntryDate = today,
            Label = "Annulation — commande de fraises diamantées",
            AmountTtc = -900m,
            VatDeductible = 0m,
            ExpenseCategory = categoriesByLabel[ConsumablesCategoryLabel],
            Supplier = suppliersByName[InactiveSupplierName],
            PieceRef = "BL-FRS-4412",
            IsDeductible = true,
            ReversalOfExpenseEntry = cancelledOrder,
            CreatedAtUtc = nowUtc
        });

        // Recurring templates with a fixed amount; LastGeneratedPeriod is left null, so the
        // template has no generation history yet.
        foreach (var (label, amountTtc, dayOfMonth, categoryLabel) in DemoRecurringRows)
        {
            _db.RecurringExpenseTemplates.Add(new RecurringExpenseTemplate
            {
                Label = label,
                AmountTtc = amountTtc,
                ExpenseCategory = categoriesByLabel[categoryLabel],
                DayOfMonth = dayOfMonth,
                LastGeneratedPeriod = null,
                IsActive = true,
                CreatedAtUtc = nowUtc
            });
        }

        var expenseTotal = demoExpenseEntries.Sum(e => e.AmountTtc);

        LogDemoExpensesSeeded(
            DemoSupplierRows.Length, demoExpenseEntries.Count + 2, expenseTotal, DemoRecurringRows.Length);
    }

    /// <summary>
    /// Seeds the demo laboratories and work orders. A linked work order gets a paired lab expense
    /// under a supplier mirror named after its laboratory. Dates land relative to the host clock.
    /// </summary>
    private async Task SeedDemoWorkOrdersAsync(CancellationToken cancellationToken)
    {
        var demo = _demoGraph;
        if (demo is null || await _db.WorkOrders.AnyAsync(cancellationToken))
        {
            LogDemoWorkOrdersSkipped();
            return;
        }

        await _db.ExpenseCategories.LoadAsync(cancellationToken);
        var labCategory = _db.ExpenseCategories.Local
            .FirstOrDefault(c => string.Equals(c.LabelFr, LabCategoryLabel, StringComparison.Ordinal));
        if (labCategory is null)
        {
            // No linked order can be created without the lab expense category.
            return;
        }

        var nowUtc = _clock.UtcNow;
        var today = _clock.Today;

        var laboratoriesByName = new Dictionary<string, Laboratory>(StringComparer.Ordinal);
        foreach (var (name, phone, isActive) in DemoLaboratoryRows)
        {
            var laboratory = new Laboratory
            {
                Name = name,
                Phone = phone,
                IsActive = isActive,
                CreatedAtUtc = nowUtc
            };
            _db.Laboratories.Add(laboratory);
            laboratoriesByName[name] = laboratory;
        }

        var workOrderNumbers = await AllocateWorkOrderNumbersAsync(DemoWorkOrderRows, today, cancellationToken);
        if (workOrderNumbers is null)
        {
            return;
        }

        // Supplier mirrors, one per laboratory name, created on first use.
        var supplierMirrors = new Dictionary<string, Supplier>(StringComparer.Ordinal);
        var linkedOrderCount = 0;

        for (var index = 0; index < DemoWorkOrderRows.Length; index++)
        {
            var spec = DemoWorkOrderRows[index];
            if (spec.PatientIndex >= demo.Patients.Count)
            {
                continue;
            }

            var workOrder = new WorkOrder
            {
                Number = workOrderNumbers[index],
                Patient = demo.Patients[spec.PatientIndex],
                Laboratory = laboratoriesByName[spec.LaboratoryName],
                WorkType = spec.Type,
                Material = spec.Material,
                Shade = spec.Shade,
                TeethFdi = spec.Teeth,
                ImpressionDate = spec.ImpressionDaysAgo is { } impressionCreatedAgoDays
                    ? today.AddDays(-impressionCreatedAgoDays)
                    : null,
                Cost = spec.Cost,
                PromisedDate = today.AddDays(-spec.PromisedDaysAgo),
                Status = spec.Status,
                SentAt = spec.SentDaysAgo is { } sentDaysAgo ? today.AddDays(-sentDaysAgo) : null,
                ReceivedAt = spec.ReceivedDaysAgo is { } receivedDaysAgo ? today.AddDays(-receivedDaysAgo) : null,
                PlacedAt = spec.PlacedDaysAgo is { } placedDaysAgo ? today.AddDays(-placedDaysAgo) : null,
                CancelReason = spec.CancelReason,
                CreatedAtUtc = today.AddDays(-spec.CreatedDaysAgo).ToDateTime(new TimeOnly(9, 30)).ToUniversalTime()
            };

            // A linked order gets a paired lab expense.
            if (spec.IsLinked)
            {
                if (!supplierMirrors.TryGetValue(spec.LaboratoryName, out var supplierMirror))
                {
                    supplierMirror = new Supplier
                    {
                        Name = spec.LaboratoryName,
                        IsActive = true,
                        CreatedAtUtc = nowUtc
                    };
                    _db.Suppliers.Add(supplierMirror);
                    supplierMirrors[spec.LaboratoryName] = supplierMirror;
                }

                var expense = new ExpenseEntry
                {
                    EntryDate = today.AddDays(-spec.ExpenseDaysAgo),
                    Label = workOrder.Number,
                    AmountTtc = spec.Cost,
                    VatDeductible = 0m,
                    ExpenseCategory = labCategory,
                    Supplier = supplierMirror,
                    PieceRef = workOrder.Number,
                    IsDeductible = labCategory.IsDeductibleByDefault,
                    IsLocked = false,
                    CreatedAtUtc = nowUtc
                };
                _db.ExpenseEntries.Add(expense);
                workOrder.ExpenseEntry = expense;
                linkedOrderCount++;
            }

            _db.WorkOrders.Add(workOrder);
        }

        LogDemoWorkOrdersSeeded(DemoLaboratoryRows.Length, DemoWorkOrderRows.Length, linkedOrderCount);
    }
}
