/*
 * Editor asset holding named entries that pair a sprite with a label and a color.
 * GetSpriteLabelFromName walks the list in order and returns the first entry whose name matches
 * exactly, or null when none does.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SpriteLabel.asset", menuName = "ExternalTools/SpriteLabel")]
public class SpriteLabelAssets : ScriptableObject
{
    [SerializeField] private List<SpriteLabel> _spriteLabelList;

    [System.Serializable]
    public class SpriteLabel
    {
        public string name;
        public Sprite sprite;
        public string label;
        public Color color;
    }

    public List<SpriteLabel> spriteLabelList {  get { return _spriteLabelList; } }

    public SpriteLabel GetSpriteLabelFromName(string name)
    {
        foreach (SpriteLabel spriteLabel in spriteLabelList) { 
            if (spriteLabel.name == name) { 
                return spriteLabel;
            }
        }
        return null;
    }
}
