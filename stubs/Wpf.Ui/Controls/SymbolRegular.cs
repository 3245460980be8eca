// Stand-in for Wpf.Ui (not served by the package registry), written from the App's callers:
// only the symbols that SettingsHubViewModel, ReportCard and PerformanceMethodRow name.
namespace Wpf.Ui.Controls;

/// <summary>Symboles d'icône nommés par l'application.</summary>
public enum SymbolRegular
{
    /// <summary>Aucun symbole.</summary>
    Empty = 0,
    Building24,
    Cloud48,
    Color24,
    Eraser24,
    History24,
    LeafOne24,
    MailInbox24,
    PeopleTeam24,
    PersonBoard24,
    PillMultiple24,
    PlugConnected24,
    ReceiptMoney24,
    Stethoscope24,
    TextNumberListLtr24
}
