using UnityEngine;

/// <summary>
/// Contrat minimal pour un élément de liste (rempli par ItemHandler).
/// Seuls id, label et sprite sont utilisés par la liste.
/// La méthode d'action déclenchée au clic vit côté item (button.onClick), pas ici.
/// </summary>
public interface IScrollElem
{
    /// <summary>
    /// Only these three members are read when the list is filled.
    /// </summary>
    string id { get; }
    string label { get; }
    Sprite sprite { get; }
}
