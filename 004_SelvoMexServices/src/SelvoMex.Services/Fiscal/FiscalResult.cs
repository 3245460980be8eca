namespace SelvoMex.Services.Fiscal;

/// <summary>Fabriques des <see cref="FiscalOperationResult{TValue}"/> des services M15.</summary>
public static class FiscalResult
{
    /// <summary>Succès portant la valeur.</summary>
    public static FiscalOperationResult<T> Ok<T>(T value) => new(FiscalOperationStatus.Success, value);

    /// <summary>Saisie refusée (400), avec le code d'erreur et le champ en cause.</summary>
    public static FiscalOperationResult<T> Invalid<T>(string? errorCode, string? field = null, string? argument = null)
        => new(FiscalOperationStatus.Invalid, default, errorCode, field, argument);

    /// <summary>Action refusée par l'état des données (409).</summary>
    public static FiscalOperationResult<T> Conflict<T>(string errorCode, string? argument = null)
        => new(FiscalOperationStatus.Conflict, default, errorCode, null, argument);

    /// <summary>Élément introuvable (404).</summary>
    public static FiscalOperationResult<T> NotFound<T>() => new(FiscalOperationStatus.NotFound);
}
