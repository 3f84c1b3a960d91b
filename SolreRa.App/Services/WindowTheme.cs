using Microsoft.UI.Windowing;

namespace SolreRa.App.Services;

/// <summary>L'habillage commun des fenêtres : une barre de titre sombre, comme le thème de l'application (App.xaml).</summary>
internal static class WindowTheme
{
    public static void Apply(AppWindow window)
    {
        if (AppWindowTitleBar.IsCustomizationSupported())
            window.TitleBar.PreferredTheme = TitleBarTheme.Dark;
    }
}
