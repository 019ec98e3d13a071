/*
 * Builds sprites and resizes, crops or rotates textures on the GPU. It draws into a render
 * texture, makes it active, and reads the pixels back into a new Texture2D. The caller's active
 * render texture is saved first and restored afterwards.
 */
using UnityEngine;

public static class UtilsTexture
{
   public static Sprite ToSprite(this Texture2D texture)
   {
      if (texture == null)
      {
         return null;
      }
      
      var outSprite = Sprite.Create(
         texture, 
         new Rect(0f, 0f, texture.width, texture.height), 
         Vector2.one * 0.5f);

      return outSprite;
   }
   
   #region Textures

   public static Texture2D RotateTexture(Texture2D textureSource, int rotation)
   {
      // Rotations that are not multiples of 180 (90, 270) swap width and height.
      var width = rotation % 180 == 0 ? textureSource.width : textureSource.height;
      var height = rotation % 180 == 0 ? textureSource.height : textureSource.width;
      var outputRectangle = new Rect(0, 0, width, height);

      RenderTexture rt = RenderTexture.active;
      // ReadPixels below reads from whatever target is active. It relies on _gpu_rotate leaving
      // its result set as the render target, so this call must come first.
      RenderTexture final = _gpu_rotate(textureSource, rotation);

      var returnTexture = new Texture2D(width, height, textureSource.format, false);
      returnTexture.ReadPixels(outputRectangle, 0, 0, true);
      returnTexture.Apply();

      RenderTexture.active = rt;
      // The rotated render texture was made with new rather than from the temporary pool, so it is
      // destroyed here. The caller owns the returned texture.
      Object.Destroy(final);

      return returnTexture;
   }
   
   /// <summary>
   /// Fits the texture inside size×size, keeping its aspect ratio. For 1000×500 with size 256, the
   /// scales are 0.256 and 0.512, and the smaller gives 256×128.
   /// </summary>
   public static Texture2D ScaleDownMin(Texture2D textureSource, int size)
   {
      float wScale = (float)size / textureSource.width;
      float hScale = (float)size / textureSource.height;
      float scale = Mathf.Min(wScale, hScale);

      int newW = Mathf.Max(1, Mathf.RoundToInt(textureSource.width  * scale));
      int newH = Mathf.Max(1, Mathf.RoundToInt(textureSource.height * scale));

      RenderTexture prev = RenderTexture.active;
      RenderTexture tmp = RenderTexture.GetTemporary(newW, newH);
      tmp.filterMode = textureSource.filterMode;

      RenderTexture.active = tmp;
      Graphics.Blit(textureSource, tmp); 

      var outputTexture = new Texture2D(newW, newH);
      outputTexture.ReadPixels(new Rect(0, 0, newW, newH), 0, 0, false);
      outputTexture.Apply();

      RenderTexture.active = prev;
      RenderTexture.ReleaseTemporary(tmp);

      return outputTexture;
   }

   public static Texture2D ResizeAndCrop(Texture2D textureSource, int width, int height)
   {
      // When the size already matches, the source instance itself is returned, not a copy.
      if (textureSource.width == width && textureSource.height == height)
         return textureSource;
      
      float wScale = (float)width / textureSource.width;
      float hScale = (float)height / textureSource.height;
      // Takes the larger scale, so the image covers the target and the overflow is cropped. For
      // 1000×500 to 200×200, the scale is 0.4, giving 400×200, so cropX is 100 and cropY is 0.
      float scale = Mathf.Max(wScale, hScale);
      int newW = Mathf.RoundToInt(textureSource.width * scale);
      int newH = Mathf.RoundToInt(textureSource.height * scale);

      RenderTexture prev = RenderTexture.active;
      RenderTexture tmp = RenderTexture.GetTemporary(newW, newH);
      tmp.filterMode = textureSource.filterMode;

      RenderTexture.active = tmp;
      Graphics.Blit(textureSource, tmp); 

      int cropX = (newW - width) / 2;
      int cropY = (newH - height) / 2;
      
      var outputTexture = new Texture2D(width, height);
      outputTexture.ReadPixels(
         new Rect(cropX, cropY, width, height), 
         0, 0, false);

      outputTexture.Apply();

      RenderTexture.active = prev;
      RenderTexture.ReleaseTemporary(tmp);

      return outputTexture;
   }
   
   #endregion

   private static RenderTexture _gpu_rotate(Texture2D src, int rotation)
   {
      var width = rotation % 180 == 0 ? src.width : src.height;
      var height = rotation % 180 == 0 ? src.height : src.width;

      // Drawing uses a unit square, so (0.5, 0.5) is the image centre, and the texture turns about
      // it.
      Vector2 center = new Vector2(0.5f, 0.5f);

      Matrix4x4 translateToPivot = Matrix4x4.TRS(-center, Quaternion.identity, Vector3.one);
      
      Matrix4x4 rotationMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, rotation), Vector3.one);
      
      Matrix4x4 translateBack = Matrix4x4.TRS(center, Quaternion.identity, Vector3.one);

      Matrix4x4 finalTransform = translateBack * rotationMatrix * translateToPivot;
      
      RenderTexture target = new RenderTexture(width, height, 32);
      
      GL.PushMatrix();
      Graphics.SetRenderTarget(target);
      // Sets up coordinates running 0..1 on both axes with bottom and top swapped, matching the
      // unit rect drawn below.
      GL.LoadPixelMatrix(0, 1, 1, 0);
      GL.MultMatrix(finalTransform);
      // The clear uses transparent black, so corners that the rotated square does not cover stay
      // transparent.
      GL.Clear(true, true, new Color(0, 0, 0, 0));
      Graphics.DrawTexture(new Rect(0f,0f,1f,1f), src); 
      GL.PopMatrix();

      return target;
   }
}
