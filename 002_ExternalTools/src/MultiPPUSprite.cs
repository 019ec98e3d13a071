/*
 * Asset pairing one source sprite with variants, each tagged with a pixels-per-unit value and a
 * name.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Sprite Variants")]
public class MultiPPUSprite : ScriptableObject
{
    public Sprite originalSprite;
    public PPUSprite[] sprites;

    [System.Serializable]
    public class PPUSprite
    {
        public int ppu;
        [HideInInspector]
        public Sprite sprite;

        public string sName = "";
    }
}
