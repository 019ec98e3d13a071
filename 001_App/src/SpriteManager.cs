/*
 * Fetches images by URL and hands them out as textures or sprites, using a cache kept in memory
 * and on disk. The memory cache is a dictionary keyed by a SHA-1 hex of the URL, and the disk
 * cache stores PNG files with a timestamp .txt under persistentDataPath/Images/. All loaders go
 * through GetTexture, which returns a cached copy when its stored timestamp is not older than the
 * caller's updatedAt. Otherwise GetTexture downloads through RequestTexture, which stores the
 * result in memory and, when caching is enabled, on disk. A list of in-flight ids makes a second
 * caller for the same URL poll every 100 ms and then read the memory cache instead of downloading
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ExternalTools.Common.Utils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class SpriteManager : MonoBehaviour
{
    #region ------- Attributes
    
    /// <summary>
    /// Gates the memory and disk lookup in GetTexture and the disk write; the memory dictionary is
    /// still written when this is off.
    /// </summary>
    [SerializeField]
    private Boolean m_IsCacheEnabled = true;
    
    /// <summary>
    /// Joined to persistentDataPath by plain string concatenation, so its leading and trailing
    /// slashes form the path.
    /// </summary>
    private readonly String m_StoragePath = "/Images/";

    /// <summary>
    /// Entries are only added or replaced, never removed.
    /// </summary>
    Dictionary<String, TextureData> m_TextureLibrary = new Dictionary<String, TextureData>();
    /// <summary>
    /// Ids whose downloads are in progress; GetTexture adds an id before awaiting and removes it in
    /// a finally block.
    /// </summary>
    private List<String> m_RequestingTextures = new List<String>();
    public class TextureData
    {
        public Texture2D tex = null;
        /// <summary>
        /// Built from the caller's updatedAt and compared against later updatedAt values to decide
        /// freshness.
        /// </summary>
        public Int64 timestamp;
        public TextureData(Texture2D t, Int64 d)
        {
            tex = t;
            timestamp = d;
        }
    }
    #endregion
    
    #region ------------- API METHODS
    public async Task<Texture2D> LoadTexture(String pUrl, DateTime updatedAt)
    {
        var textureData = await GetTexture(pUrl, updatedAt);
        // Null when the download fails.
        return textureData?.tex;
    }
    
    /// <summary>
    /// Set the image into a RawImage
    /// </summary>
    public async void LoadInto(RawImage target, String pUrl, DateTime updatedAt)
    {
        if (target == null || String.IsNullOrEmpty(pUrl))
        {
            return;
        }
        var tex = await LoadTexture(pUrl, updatedAt);
        // Checked again after the await because the target may have been destroyed meanwhile, and
        // a destroyed Unity object compares equal to null.
        if (target == null)
        {
            return;
        }
        target.texture = tex;
        target.enabled = true;
    }
    
    /// <summary>
    /// Set the image into an Image (Sprite)
    /// </summary>
    public async void LoadInto(Image target, String pUrl, DateTime updatedAt)
    {
        if (target == null || String.IsNullOrEmpty(pUrl))
        {
            return;
        }

        var sprite = await GetSpriteASync(pUrl, updatedAt);
        if (target == null)
        {
            return;
        }

        target.sprite  = sprite;
        target.enabled = true;
    }
    
    public void SaveTexture(String pUrl, DateTime updatedAt, Texture2D tex)
    {
        // Goes through AddNewTextureToLibrary, so the texture is also written to disk when caching
        // is on and it is readable.
        var data = new TextureData(tex, ExternalTools.Common.Utils.UtilsDateFormat.GetTimestampFromUnixEpoch(updatedAt));
        AddNewTextureToLibrary(pUrl, data);
    }
    
    public async Task<Sprite> GetSpriteASync(String pUrl, DateTime updatedAt)
    {
        if (String.IsNullOrEmpty(pUrl))
        {
            return null;
        }

        TextureData result = await GetTexture(pUrl, updatedAt);
        // CreateSprite returns null when the download failed, so callers get a null sprite.
        return CreateSprite(result);
    }

    /// <summary>
    /// Loads the sprite asynchronously and assigns it to the given Image
    /// </summary>
    public async void GetSprite(String pUrl, DateTime updatedAt, Image pImage)
    {
        if (String.IsNullOrEmpty(pUrl))
        {
            // An empty URL clears the current sprite.
            pImage.sprite = null;
            return;
        }

        if (pImage != null)
        {
            pImage.sprite = await GetSpriteASync(pUrl, updatedAt);
        }
    }
    
    /// <summary>
    /// Loads the sprite asynchronously and passes it to the callback
    /// </summary>
    public async void GetSprite(String pUrl, DateTime updatedAt, Action<Sprite> onSprite)
    {
        Sprite sprite = null;
        if (String.IsNullOrEmpty(pUrl) || onSprite == null)
        {
            // A null callback cannot be invoked, so it is skipped; an empty URL reports null to a
            // non-null callback.
            onSprite?.Invoke(null);
            return;
        }
        sprite = await GetSpriteASync(pUrl, updatedAt);
        onSprite(sprite);
    }
    #endregion
    
    #region ------------- CACHE METHODS
    
    /// <summary>
    /// 在内存缓存/磁盘/网络中拿纹理。同一 url id 同时最多一次飞行请求：
    /// 飞行中的 id 登记到一个集合里，第二个发现同一条飞行的调用方会等它完成后从内存缓存里直接拿。
    /// </summary>
    private async Task<TextureData> GetTexture(String pUrl, DateTime updatedAt)
    {
        var id = GetIDFromURL(pUrl);
        TextureData result = null;

        // 如果需要，尝试从内存缓存获取纹理
        if (m_IsCacheEnabled)
        {
            if (m_TextureLibrary.ContainsKey(id))
            {
                // Memory is checked first; the disk is read only on a memory miss.
                result = m_TextureLibrary.GetValueOrDefault(id);
            }
            if (result == null)
            {
                var dirPath = Application.persistentDataPath + m_StoragePath;
                var path = dirPath + id;
                if (File.Exists(path))
                {
                    var diskTextureData = LoadFromDisk(path);
                    if (diskTextureData != null)
                    {
                        result = diskTextureData;
                        // A disk hit is promoted to memory so later calls skip the file read.
                        m_TextureLibrary.Add(id, result);
                    }
                }
            }
            // Example: a copy cached for 10:00 satisfies a request for 09:00 or 10:00, while a
            // request for 11:00 falls through to a new download.
            if (result != null &&
                UtilsDateFormat.GetDateTimeFromUTCTimeStamp(result.timestamp) >= updatedAt)
            {
                return result;
            }
        }

        // 飞行中去重：如果别的调用方正在拉同一 id，等它完成后再读缓存
        if (m_RequestingTextures.Contains(id))
        {
            // Returns the memory entry after the other download finishes without a freshness
            // check. It is null if that download failed and nothing was cached before.
            while (m_RequestingTextures.Contains(id))
            {
                await Task.Delay(100);
            }
            return m_TextureLibrary.GetValueOrDefault(id);
        }
        // Registered before the await so concurrent callers see it; the finally removes it even if
        // the request throws, so waiters stop polling.
        m_RequestingTextures.Add(id);
        try
        {
            await RequestTexture(pUrl, updatedAt, data => { result = data; });
        }
        finally
        {
            m_RequestingTextures.Remove(id);
        }

        return result;
    }

        /// <summary>
        /// Http Request to retrieve texture from URL and store it to TextureLibrary
        /// </summary>
        private async Task RequestTexture(String pUrl, DateTime updatedAt, Action<TextureData> pCallback)
    {
        using (var loader = UnityWebRequestTexture.GetTexture(pUrl))
        {
            await loader.SendWebRequest();
            if (loader.result == UnityWebRequest.Result.Success)
            {
                // The stored timestamp comes from the caller's updatedAt, not from the server
                // response.
                var data = new TextureData(DownloadHandlerTexture.GetContent(loader), ExternalTools.Common.Utils.UtilsDateFormat.GetTimestampFromUnixEpoch(updatedAt));
                // The caller receives the texture before caching, so a failing cache write cannot
                // withhold it.
                pCallback?.Invoke(data);
                // 缓存写失败不该影响调用方，吞掉并记一行。
                try
                {
                    AddNewTextureToLibrary(pUrl, data);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SpriteManager] Cache write failed: " + e.Message);
                }
            }
            else
            {
                pCallback?.Invoke(null);
                Debug.LogError("Failed to download texture from : " + pUrl + "\n" + loader.error);
            }
        }
    }
    #endregion

    #region ------------- PRIVATE METHODS
    private Sprite CreateSprite(TextureData texData)
    {
        if (texData == null || texData.tex == null)
        {
            return null;
        }
        // Covers the whole texture with a centred pivot, 100 pixels per unit and a full-rect mesh.
        return Sprite.Create(texData.tex, new Rect(0f, 0f, texData.tex.width, texData.tex.height), new Vector2(0.5f, 0.5f), 100f, 1, SpriteMeshType.FullRect);
    }
    #endregion
    
    #region ------------- CACHE PRIVATE METHODS
    private String GetIDFromURL(String pUrl)
    {
        using (var sha1 = SHA1.Create())
        {
            // A null URL hashes as the empty string. The 40-character lowercase hex id is used as
            // the file name, so characters in the URL never reach the path.
            var hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(pUrl ?? string.Empty));
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    private TextureData LoadFromDisk(String pPath)
    {
        // Without a .txt sidecar the texture is returned with timestamp 0; a non-numeric sidecar
        // makes Convert.ToInt64 throw.
        Int64 textureTimeStamp = 0;
        
        if (File.Exists(pPath + ".txt"))
        {
            textureTimeStamp = Convert.ToInt64(File.ReadAllText(pPath + ".txt"));
        }
        byte[] fileData = File.ReadAllBytes(pPath);
        if (fileData != null)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            tex.LoadImage(fileData); //..this will auto-resize the texture dimensions.
            return new TextureData(tex, textureTimeStamp);
        }
        
        return null;
    }

    private void AddNewTextureToLibrary(String pUrl, TextureData texData)
    {
        var id = GetIDFromURL(pUrl);
        // A re-download for the same URL replaces the older entry.
        if (m_TextureLibrary.ContainsKey(id))
        {
            m_TextureLibrary[id] = texData;
        }
        else
        {
            m_TextureLibrary.Add(id, texData);
        }

        if (m_IsCacheEnabled)
        {
            var dirPath = Application.persistentDataPath + m_StoragePath;
            SaveToDisk(dirPath, id, texData.tex, texData.timestamp);
        }

    }

    private void SaveToDisk(String pathDir, String id, Texture2D pTexture, Int64 timestamp)
    {
        // EncodeToPNG needs CPU-readable pixels, so a non-readable texture stays only in memory.
        if (pTexture == null || !pTexture.isReadable)
        {
            return;
        }

        // 保证目录存在
        if (!Directory.Exists(pathDir))
        {
            Directory.CreateDirectory(pathDir);
        }

        // The PNG has no extension and is named by the id; the timestamp goes into a matching .txt
        // that LoadFromDisk reads.
        byte[] fileData = pTexture.EncodeToPNG();
        File.WriteAllBytes(pathDir + id, fileData);
        File.WriteAllText(pathDir + id + ".txt", timestamp.ToString());
    }
    #endregion
}
