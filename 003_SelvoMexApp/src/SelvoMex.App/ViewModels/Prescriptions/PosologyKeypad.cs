/*
 * Drives a posology keypad. Open loads token groups for the document language, sets the title and
 * starting text, and shows the keypad. Each token command grows the text through
 * PosologyTextComposer, and Insert raises PosologyComposed with the trimmed text before closing.
 * The composer owns the spacing rules and the last-word Backspace. Groups, token strings and flow
 * direction all read _documentLanguage, so Open must set it before BuildGroups runs.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Control compact de la posologie saisie au clavier : il compose le texte lisible du protocole.</summary>
public partial class PosologyKeypadViewModel : ViewModelBase
{
    /// <summary>
    /// Token resource keys are this prefix, then "Ar" or "Fr", an underscore and the token name.
    /// </summary>
    private const string TokenKeyPrefix = "Prescriptions_Keypad_";

    private readonly LocalizationService _localization;
    private readonly ILogger<PosologyKeypadViewModel> _logger;
    /// <summary>
    /// Only Ar changes behaviour; any other language falls back to the French token keys and
    /// left-to-right flow.
    /// </summary>
    private Language _documentLanguage = Language.Fr;

    public PosologyKeypadViewModel(LocalizationService localization, ILogger<PosologyKeypadViewModel> logger)
    {
        _localization = localization;
        _logger = logger;
    }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial string TitleText { get; set; } = string.Empty;

    /// <summary>
    /// Every change re-evaluates HasText for Insert, Backspace and Clear, so they disable while the
    /// text is blank or whitespace only.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InsertCommand), nameof(BackspaceCommand), nameof(ClearCommand))]
    public partial string Text { get; set; } = string.Empty;

    public IReadOnlyList<PosologyTokenGroup> Groups { get; private set; } = Array.Empty<PosologyTokenGroup>();

    /// <summary>Sens du groupe de jetons : l'arabe se compose de droite a gauche.</summary>
    public FlowDirection TokenFlowDirection =>
        _documentLanguage == Language.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Le texte compose est emis a l'insertion.</summary>
    public event EventHandler<string>? PosologyComposed;

    /// <summary>
    /// BuildGroups replaces Groups without notifying, so Groups and TokenFlowDirection are
    /// announced explicitly afterwards; a null currentDosage starts as empty text.
    /// </summary>
    public void Open(string lineLabel, string currentDosage, Language documentLanguage)
    {
        _documentLanguage = documentLanguage;
        BuildGroups();
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(TokenFlowDirection));
        TitleText = _localization.GetFormattedString("Prescriptions_Keypad_Title", lineLabel);
        Text = currentDosage ?? string.Empty;
        IsOpen = true;
        LogOpened(documentLanguage);
    }

    [RelayCommand]
    private void Append(PosologyToken? token)
    {
        if (token is null)
        {
            return;
        }

        // The culture matters only when Text is empty, where it capitalizes the first token.
        Text = PosologyTextComposer.Append(Text, token, PrescriptionTextFormatter.GetCulture(_documentLanguage));
    }

    [RelayCommand(CanExecute = nameof(HasText))]
    private void Backspace() => Text = PosologyTextComposer.Backspace(Text);

    [RelayCommand(CanExecute = nameof(HasText))]
    private void Clear() => Text = string.Empty;

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand(CanExecute = nameof(HasText))]
    private void Insert()
    {
        // Leading and trailing spaces never reach the event, so "  2 sachets " is emitted as "2
        // sachets" and logged as 9 characters.
        var text = Text.Trim();
        if (text.Length is 0)
        {
            return;
        }

        LogInserted(text.Length);
        PosologyComposed?.Invoke(this, text);
        Close();
    }

    private bool HasText() => !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Cancel and Insert both end here; emptying Text also disables the text commands until the
    /// next Open.
    /// </summary>
    private void Close()
    {
        IsOpen = false;
        Text = string.Empty;
    }

    private void BuildGroups()
    {
        // Digit tokens are not localized. The fractions are Words, so after "2" a "1/2" gets a
        // space and gives "2 1/2", whereas "1" then "2" gives "12".
        Groups =
        [
            Group("Moments", "Morning", "Noon", "Evening", "Bedtime", "Before", "During", "After", "Meal", "Every"),
            Group("Forms", "Tablet", "Capsule", "Sachet", "Suppository", "Ampoule", "Mouthwash"),
            Group("Doses", "Tablespoon", "Teaspoon", "Drop", "Puff", "Application", "Pulverization", "Injection", "Inhalation", "Spray"),
            Group("Packaging", "Box", "Bottle", "Tube"),
            Group("Rhythm", "Times", "Per", "Day", "Week", "Month", "Hour", "Qsp", "And"),
            new PosologyTokenGroup(
                _localization.GetString("Prescriptions_Keypad_GroupDigits"),
                [
                    Digit("1"), Digit("2"), Digit("3"), Digit("4"), Digit("5"),
                    Digit("6"), Digit("7"), Digit("8"), Digit("9"), Digit("0"),
                    new PosologyToken("1/2", PosologyTokenKind.Word),
                    new PosologyToken("1/4", PosologyTokenKind.Word)
                ])
        ];
    }

    /// <summary>
    /// The title key is "Prescriptions_Keypad_Group" plus the group name, and tokens keep the order
    /// of tokenNames.
    /// </summary>
    private PosologyTokenGroup Group(string groupName, params string[] tokenNames) =>
        new(
            _localization.GetString($"Prescriptions_Keypad_Group{groupName}"),
            [.. tokenNames.Select(Token)]);

    private PosologyToken Token(string name)
    {
        var suffix = _documentLanguage == Language.Ar ? "Ar" : "Fr";
        var text = _localization.GetString(TokenKeyPrefix + suffix + "_" + name);
        // Only the Arabic And is marked Conjunction. The composer itself detects the conjunction
        // from the final character of the text, not from this kind.
        var kind = name == "And" && _documentLanguage == Language.Ar
            ? PosologyTokenKind.Conjunction
            : PosologyTokenKind.Word;
        return new PosologyToken(text, kind);
    }

    private static PosologyToken Digit(string text) => new(text, PosologyTokenKind.Digit);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Clavier de posologie ouvert en {Language}")]
    private partial void LogOpened(Language language);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Posologie composee au clavier ({Length} caracteres)")]
    private partial void LogInserted(int length);
}

/// <summary>
/// Composition de la posologie depuis des jetons : un espace separe les jetons, sauf apres la
/// conjonction arabe isolee et entre chiffres consecutifs.
/// </summary>
internal static class PosologyTextComposer
{
    private const char ArabicConjunction = 'و';

    internal static string Append(string text, PosologyToken token, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(culture);

        var current = text ?? string.Empty;
        // An empty or null text starts with the token capitalized, so "comprimé" becomes
        // "Comprimé".
        if (current.Length is 0)
        {
            return Capitalize(token.Text, culture);
        }

        // When the text ends in a lone و, the next token is attached directly without a space.
        if (EndsWithStandaloneConjunction(current))
        {
            return current + token.Text;
        }

        // Text that already ends in whitespace takes the token as is, so no double space appears.
        if (char.IsWhiteSpace(current[^1]))
        {
            return current + token.Text;
        }

        // Consecutive digits merge into one number, so "1" then "5" gives "15". A digit after a
        // word is still spaced.
        if (token.Kind is PosologyTokenKind.Digit && char.IsAsciiDigit(current[^1]))
        {
            return current + token.Text;
        }

        return current + " " + token.Text;
    }

    internal static string Backspace(string text)
    {
        // Removes everything after the last space. "1 comprimé matin" becomes "1 comprimé", and a
        // single word such as "12" becomes empty. Trailing spaces are trimmed first, so "2 " also
        // becomes empty.
        var current = (text ?? string.Empty).TrimEnd();
        var separator = current.LastIndexOf(' ');
        return separator >= 0 ? current[..separator] : string.Empty;
    }

    private static bool EndsWithStandaloneConjunction(string text) =>
        text[^1] == ArabicConjunction && (text.Length is 1 || char.IsWhiteSpace(text[^2]));

    /// <summary>
    /// Only the first character is upper-cased using the culture's rules; the rest of the text is
    /// kept unchanged.
    /// </summary>
    private static string Capitalize(string text, CultureInfo culture) =>
        text.Length is 0 ? text : char.ToUpper(text[0], culture) + text[1..];
}

/// <summary>Groupe visuel du clavier de posologie.</summary>
public sealed record PosologyTokenGroup(
    string Title,
    IReadOnlyList<PosologyToken> Tokens);

/// <summary>Alerte d'une ordonnance, rattachee a une ligne de prescription.</summary>
public sealed record PrescriptionAlertRow(
    string ErrorCode,
    string Message,
    bool IsBlocking,
    int LineIndex,
    bool IsConfirmed = false);

/// <summary>
/// Un jeton de posologie. <see cref="PosologyTokenKind.Digit"/> s'accole au chiffre qui le
/// precede ; les mots sont separes par des espaces.
/// </summary>
public sealed record PosologyToken(
    string Text,
    PosologyTokenKind Kind = PosologyTokenKind.Word);
