/// <summary>
/// Crops sourceTex to a new RGBA32 square without mipmaps, centred, with side equal to the shorter
/// edge; a 300x200 source yields 200x200 read from x 50, y 0.
/// </summary>
public static class TextureTools
{
    public static UnityEngine.Texture2D MakeSquare(UnityEngine.Texture2D sourceTex)
    {
        int size = UnityEngine.Mathf.Min(sourceTex.width, sourceTex.height);
        int x = (sourceTex.width - size) / 2;
        int y = (sourceTex.height - size) / 2;

        UnityEngine.Texture2D square = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
        UnityEngine.Color[] pixels = sourceTex.GetPixels(x, y, size, size);
        square.SetPixels(pixels);
        square.Apply();

        return square;
    }
}
