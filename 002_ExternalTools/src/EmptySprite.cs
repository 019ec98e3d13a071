/*
 * Lazily loads one sprite from Resources, caches it, and tells whether a given sprite is that same
 * one.
 */
using UnityEngine;

public static class EmptySprite
{
    private static Sprite instance;
    public static Sprite Get()
    {
        if(instance == null)
        {
            // While the load keeps returning null, it is retried on every call.
            instance = Resources.Load<Sprite>("procedural_ui_image_default_sprite");
        }
        return instance;
    }

    public static bool IsEmptySprite(Sprite s)
    {
        if(Get() == s)
        {
            return true;
        }

        return false;
    }
}
