using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.WorkOrders;

/// <summary>
/// Regras de negócio puras de ordens de serviço (LTS):
///  - máquina de estados guiada;
///  - bloqueio de edição/exclusão conforme o <see cref="WorkOrderStatus"/>;
///  - classificação de atrasado e resolução/validação de datas.
///
/// Funções e tabelas estáticas sem acesso a banco — determinísticas e testáveis de
/// forma isolada; os serviços operam contra o banco e delegam o veredito aqui.
/// </summary>
public static class WorkOrderRules
{
    /// <summary>Separador da lista compacta <c>WorkOrder.TeethFdi</c>.</summary>
    private const char TeethSeparator = ',';

    /// <summary>
    /// Estados de dente que o responsável pode lançar numa ordem de serviço LTS.
    /// </summary>
    public static IReadOnlyList<ToothState> PlacementStates { get; } =
    [
        ToothState.ProstheticElement, ToothState.Implant, ToothState.Orthodontics,
    ];

    /// <summary>
    /// Transições permitidas da máquina de estados. Todo estado não-terminal pode cair
    /// em <see cref="WorkOrderStatus.Cancelled"/>; os terminais não têm mais saídas.
    /// O regressivo <see cref="WorkOrderStatus.TryIn"/> → <see cref="WorkOrderStatus.Received"/>
    /// desfaz a entrega confirmada em erro.
    /// </summary>
    private static readonly Dictionary<WorkOrderStatus, WorkOrderStatus[]> TransitionTable = new()
    {
        [WorkOrderStatus.Draft] = [WorkOrderStatus.Sent, WorkOrderStatus.Cancelled],
        [WorkOrderStatus.Sent] = [WorkOrderStatus.Received, WorkOrderStatus.Cancelled],
        [WorkOrderStatus.Received] = [WorkOrderStatus.TryIn, WorkOrderStatus.Cancelled],
        [WorkOrderStatus.TryIn] = [WorkOrderStatus.Placed, WorkOrderStatus.Received, WorkOrderStatus.Cancelled],
        [WorkOrderStatus.Placed] = [],
        [WorkOrderStatus.Cancelled] = [],
    };

    /// <summary>Estados alcançáveis a partir de <paramref name="currentStatus"/>.</summary>
    public static IReadOnlyList<WorkOrderStatus> AllowedTransitions(WorkOrderStatus currentStatus) =>
        TransitionTable.GetValueOrDefault(currentStatus, []);

    /// <summary>Indica se a máquina de estados admite a transição pedida.</summary>
    public static bool IsTransitionAllowed(WorkOrderStatus currentStatus, WorkOrderStatus targetStatus) =>
        AllowedTransitions(currentStatus).Contains(targetStatus);

    /// <summary>
    /// Se os campos descritivos (dentes, data prometida e observações) ainda podem ser
    /// editados. Depois de produzida, alterá-los exigiria recalcular o espelho do
    /// odontograma — fora do escopo do MVP.
    /// </summary>
    public static bool AreDescriptiveFieldsLocked(WorkOrderStatus status) =>
        status is not WorkOrderStatus.Draft;

    /// <summary>
    /// Somente <see cref="WorkOrderStatus.Draft"/> pode ser excluída; uma vez em
    /// produção a trilha de negócio (financeiro, custo em laboratório) exige preservação.
    /// </summary>
    public static bool CanDelete(WorkOrderStatus status) =>
        status is WorkOrderStatus.Draft;

    /// <summary>
    /// Indica se a OS está num estado que admite acerto financeiro com o paciente:
    /// concluída, em trânsito ou entregue.
    /// </summary>
    public static bool CanSettle(WorkOrderStatus status) => status is
        WorkOrderStatus.Received or WorkOrderStatus.TryIn or WorkOrderStatus.Placed;

    /// <summary>
    /// Dias corridos que a OS está vencida: positivo apenas quando <see cref="WorkOrderStatus.Sent"/>
    /// (o trabalho ainda não foi concluído) e a data prometida já passou.
    /// </summary>
    public static int DaysOverdue(WorkOrderStatus status, DateOnly promisedDate, DateOnly today) =>
        status is WorkOrderStatus.Sent && promisedDate < today
            ? today.DayNumber - promisedDate.DayNumber
            : 0;

    /// <summary>
    /// Resolve a data prometida: a informada quando preenchida; caso contrário
    /// <paramref name="baseDate"/> acrescida de <paramref name="defaultDelayDays"/>.
    /// </summary>
    /// <remarks>Não valida se a data é futura — validação de domínio do serviço.</remarks>
    public static DateOnly ResolvePromisedDate(DateOnly? requestedDate, DateOnly baseDate, int defaultDelayDays) =>
        requestedDate ?? baseDate.AddDays(defaultDelayDays);

    /// <summary>
    /// Normalização, em memória, de uma lista compacta de dentes recebida pela UI: tokens
    /// separados por vírgula, com espaços sobrando ou repetidos.
    /// <c>Normalized</c> tem tokens válidos, deduplicados, na ordem em que foram
    /// informados (separados por vírgula sem espaço) ou é <see langword="null"/> quando
    /// <c>Numbers</c> está vazio. <c>InvalidToken</c> guarda o primeiro token malformado
    /// (caller formata a mensagem ao usuário). Vazio/nulo resulta em lista vazia e
    /// <c>InvalidToken == null</c>.
    /// </summary>
    public static WorkOrderTeeth ParseTeeth(string? teethFdi)
    {
        // Trimming first makes whitespace-only input count as empty instead of being sent to the
        // split.
        var trimmed = teethFdi?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return WorkOrderTeeth.Empty;
        }

        var parsed = new List<int>();
        // TrimEntries runs before empty entries are dropped, so a token that is only spaces is
        // skipped as empty rather than rejected as invalid. Spaces inside a token, as in "1 1",
        // stay and fail the parse.
        foreach (var token in trimmed.Split(TeethSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // NumberStyles.None: dígitos puros — aceitar "+18"/"0018" normalizaria
            // para um número de dente que o usuário não digitou.
            if (!int.TryParse(token, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
                || !FdiToothNumber.IsValid(number))
            {
                // The first malformed token rejects the whole list: valid numbers read before it
                // are discarded and later tokens are never checked. For example, "11,x,21" yields
                // empty Numbers, null Normalized and InvalidToken "x".
                return new([], null, token);
            }

            // A repeated tooth keeps only its first position, so input order survives
            // deduplication. For example, "21, 11,21" becomes [21, 11].
            if (!parsed.Contains(number))
            {
                parsed.Add(number);
            }
        }

        // Input made only of separators and spaces, such as ", ,", gets past the first empty check
        // but produces no tokens. It ends up with the same result as null input.
        if (parsed.Count == 0)
        {
            return WorkOrderTeeth.Empty;
        }

        // Invariant culture keeps the output in plain ASCII digits whatever the thread culture is.
        // With the input "21, 11,21", Normalized is "21,11", with no spaces.
        var normalized = string.Join(TeethSeparator, parsed.Select(n =>
            n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // This is the only path that sets a non-null Normalized, and here it always holds at least
        // one tooth.
        return new(parsed, normalized, null);
    }
}

/// <summary>
/// Resultado da normalização em memória de uma lista compacta de dentes por
/// <see cref="WorkOrderRules.ParseTeeth"/>. <c>Numbers</c> na ordem de entrada,
/// deduplicados, validados contra <see cref="FdiToothNumber.IsValid"/>;
/// <c>Normalized</c> devolve os dentes válidos separados por
/// vírgula sem espaço. Token inválido define <c>InvalidToken</c> (caller formata a
/// mensagem ao usuário).
/// </summary>
public sealed record WorkOrderTeeth(
    IReadOnlyList<int> Numbers,
    string? Normalized,
    string? InvalidToken)
{
    /// <summary>Lista vazia válida (nada lançado) — tokens vazios/null colapsam aqui.</summary>
    public static WorkOrderTeeth Empty { get; } = new([], null, null);

    /// <summary>
    /// Atalho de validade — <c>true</c> quando a lista foi parseada sem token inválido
    /// (lista vazia + <c>Normalized == null</c> conta como válida e significa "sem dentes").
    /// </summary>
    public bool IsValid => InvalidToken is null;
}
