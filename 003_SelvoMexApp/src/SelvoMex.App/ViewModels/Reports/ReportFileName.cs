using System.Globalization;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Nom de fichier proposé à l'export d'un rapport : code affiché du rapport et bornes de la
/// période, par exemple <c>SelvoMex-RPT-01-20260101-20260131.xlsx</c>.
/// </summary>
internal static class ReportFileName
{
    private const string DateFormat = "yyyyMMdd";

    /// <summary>Nom proposé pour l'export de <paramref name="code"/> sur la période, avec l'extension donnée (sans point).</summary>
    internal static string For(ReportCode code, DateOnly from, DateOnly to, string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        var name = string.Create(CultureInfo.InvariantCulture,
            $"SelvoMex-{ReportCatalog.ToDisplayCode(code)}-{from.ToString(DateFormat, CultureInfo.InvariantCulture)}-{to.ToString(DateFormat, CultureInfo.InvariantCulture)}");
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()) + "." + extension.TrimStart('.');
    }
}
