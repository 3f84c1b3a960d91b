using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolreRa.App.Services;
using SolreRa.Core.Rpc;

namespace SolreRa.App.Admin;

/// <summary>
/// Ce que l'espace parent partage avec ses pages : le lien avec l'Agent, le code parent déverrouillé, la
/// racine XAML de la fenêtre et le bandeau de messages.
/// </summary>
public sealed class AdminContext
{
    private readonly Func<string> _pin;
    private readonly Action<string, InfoBarSeverity> _toast;

    public AdminContext(AgentLink agent, Func<string> pin, Action<string, InfoBarSeverity> toast)
    {
        Agent = agent;
        _pin = pin;
        _toast = toast;
    }

    public AgentLink Agent { get; }

    /// <summary>Le code accepté par l'Agent au déverrouillage, lu à chaque appel ; vide une fois verrouillé.</summary>
    public string Pin => _pin();

    public XamlRoot? Root { get; set; }

    public void Toast(string message, InfoBarSeverity severity = InfoBarSeverity.Informational) => _toast(message, severity);

    /// <summary>Le résultat de l'appel, ou null après un bandeau d'erreur portant le message de l'Agent.</summary>
    public async Task<JsonNode?> TryAsync(Func<Task<JsonNode?>> call)
    {
        try
        {
            return await call();
        }
        catch (RpcException ex)
        {
            Toast(ex.Message, InfoBarSeverity.Error);
            return null;
        }
    }
}
