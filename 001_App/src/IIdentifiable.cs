/// <summary>Contrat minimal pour un élément d'une liste d'assets indexée par un id string.
/// Permet à ItemHandler de respécifier le skin d'un item sans dépendre d'un type concret
/// (ex: MenuSkinnableButton).</summary>
public interface IIdentifiable
{
    /// <summary>
    /// This id is the lookup key into the asset list, so it must be unique within that list.
    /// </summary>
    string Id { get; }
}
