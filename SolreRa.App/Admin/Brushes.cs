using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SolreRa.App.Admin;

/// <summary>Résout les pinceaux des ressources de l'application.</summary>
internal static class Brushes
{
    /// <summary>
    /// The cast throws if the resource under the key is not a Brush.
    /// </summary>
    public static Brush Get(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Glyphe Segoe Fluent Icons par outil.</summary>
    public static string ToolGlyph(string tool) => tool switch
    {
        "command.run" => "\uE756", // Commande
        "files.write" => "\uE70F", // Crayon — Modifier fichiers
        "files.read" or "files.list" => "\uE8A5",
        "ide.open" => "\uE943",
        "sandbox.launch" => "\uE83D",
        "system.info" or "hardware.sensors" => "\uE7F4",
        "devices.list" => "\uE88E",
        _ => "\uE9CE",
    };
}
