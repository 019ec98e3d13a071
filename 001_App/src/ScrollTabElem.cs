/*
 * Holds the data for one scroll list entry: an id, a label and an optional sprite, all set through
 * the constructor.
 */
using UnityEngine;

public class ScrollTabElem : IScrollElem
{
    public string id { get; set; }
    public string label { get; set; }
    public Sprite sprite { get; set; }

    public ScrollTabElem(string _id, string _label, Sprite _sprite = null)
    {
        id = _id;
        label = _label;
        sprite = _sprite;
    }
}
