namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Pravi RFC 7807 problem rezultate sa ERR kodom.
/// </summary>
public static class ProblemResults
{
    /// <summary>Kreira problem odgovor sa ERR kodom.</summary>
    public static IResult Create(int statusCode, string errorCode, IDictionary<string, object>? extensions = null)
    {
        // A null or empty code throws, since the code is also used as the title.
        ArgumentException.ThrowIfNullOrEmpty(errorCode);

        // A passed dictionary is written to directly. It gains the "errorCode" key, and any caller
        // value under that key is overwritten.
        IDictionary<string, object> values = extensions
            ?? new Dictionary<string, object>(StringComparer.Ordinal);
        values["errorCode"] = errorCode;

        return TypedResults.Problem(statusCode: statusCode, title: errorCode, extensions: values);
    }

    /// <summary>Vraća standardni 401 odgovor za istekao session token.</summary>
    public static IResult SessionExpired()
    {
        return Create(StatusCodes.Status401Unauthorized, "ERR-M16-12");
    }

    /// <summary>Vraća standardni 403 odgovor za neovlašteni pristup.</summary>
    public static IResult AccessDenied()
    {
        return Create(StatusCodes.Status403Forbidden, "ERR-M16-07");
    }
}
