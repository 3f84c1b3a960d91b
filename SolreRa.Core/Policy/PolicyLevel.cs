namespace SolreRa.Core.Policy;

/// <summary>
/// Niveau de décision appliqué au niveau de risque d'une commande.
/// </summary>
public enum PolicyLevel
{
    /// <summary>Exécuter sans demander.</summary>
    Auto,
    /// <summary>Demander la confirmation avant.</summary>
    Approbation,
    /// <summary>Bloquer.</summary>
    Interdit
}
