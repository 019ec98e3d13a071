/*
 * Parses a chunked binary texture into a flat array of 32-bit pixels, a palette and a list of
 * sprite rectangles, and builds Unity textures from those sprites. Load walks every chunk first
 * and keeps the raw sprite, sprite-ID, palette and texel bytes. Only after the stream ends does it
 * decode them, in that order, because decoding texels needs the header's format, width and
 * used-line count and the palette built just before. Create instead makes an empty bitmap with one
 * full-size sprite. SetPixel, GetPixel and BuildTexture2D all index the bitmap row by row using
 * the header width.
 */
using ExternalTools.Common.Tools;

namespace ExternalTools.Common.Gx
{
    internal sealed class GxArrangedTexture
    {
        /// <summary>
        /// Width in pixels and also the row stride of m_pBitmapData; Load sets it from the header
        /// as 8 shifted left by a byte.
        /// </summary>
        private uint m_nTexWidth;
        private uint m_nTexHeight;
        private TexFormat m_nTexFormat;
        /// <summary>
        /// Rows that are allocated and decoded, which can be fewer than m_nTexHeight, so the bitmap
        /// holds m_nTexWidth * m_nTexUsedLines pixels.
        /// </summary>
        private uint m_nTexUsedLines;
        private uint m_nTexNbrSprites;
        private GxColor[] m_colorArray;
        /// <summary>
        /// Palette chunk size in bytes after rounding up to a multiple of 4; each color takes two
        /// bytes, so GetPaletteColors halves it.
        /// </summary>
        private uint m_nPaletteSize;
        /// <summary>
        /// Row-major pixels at index y * m_nTexWidth + x, holding ToBGRA8888 values or A8R8G8B8
        /// texels copied as read.
        /// </summary>
        private uint[] m_pBitmapData;
        /// <summary>
        /// Set at the end of a successful Load or Create; Destroy clears the arrays only while it
        /// is set.
        /// </summary>
        private bool m_bIsLoaded;

        /// <summary>
        /// Indexed by sprite ID when a SPRITEIDS chunk is present, otherwise by record order; stays
        /// as it was when Load sees no SPRITES chunk.
        /// </summary>
        public GxSprite[] m_spriteArray;

        public void Delete()
        {
            Destroy();
        }

        /// <summary>
        /// The new bitmap is zero-filled, and its single sprite covers it from the origin; format
        /// and palette keep their earlier values.
        /// </summary>
        public void Create(uint nWidth, uint nHeight)
        {
            m_nTexWidth = nWidth;
            m_nTexHeight = nHeight;
            m_nTexUsedLines = nHeight;
            m_nTexNbrSprites = 1;
            m_spriteArray = new GxSprite[1];
            m_spriteArray[0] = new GxSprite(nWidth, nHeight, 0, 0, (int) nWidth, (int) nHeight);
            m_pBitmapData = new uint[m_nTexWidth*m_nTexUsedLines];
            m_bIsLoaded = true;
        }

        public bool Load(string sPath)
        {
            // A null result from LoadBinaryFile makes the byte overload return false.
            return Load(GlobalTools.LoadBinaryFile(sPath));
        }

        public bool Load(byte[] pData)
        {
            // Cleared first, so a parse that returns false leaves IsValid reporting false.
            m_bIsLoaded = false;

            if (pData == null)
                return false;

            BinaryStream data = new BinaryStream(pData);

            byte[] pTexelArray = null;
            byte[] pPaletteArray = null;
            byte[] pSpriteArray = null;
            byte[] pSpriteIDArray = null;
            uint nChunkSize = 0;
            bool bHasVersion = false;
            // Each chunk is a 32-bit tag followed by a 32-bit size; a tag read right at the end of
            // the stream gets size 0.
            while (!data.IsEof())
            {
                var nChunkHeader = (TextureChunk)data.ReadU32();
                if (!data.IsEof())
                {
                    // compute the chunk size otherwise first chunk is bugged depending to the
                    // size of the data. Chunk size is a multiple of 4 because of GX texture
                    // mapping rule so we need to add 4-chunk remainder for all chunk plus
                    // the initial position of the data pointer.
                    nChunkSize = data.ReadU32();
                    // Rounds the size up to the next multiple of 4, e.g. 10 has remainder 2, so 10
                    // + 2 = 12; aligned sizes are left unchanged.
                    if ((nChunkSize & 3) > 0)
                        nChunkSize += 4 - (nChunkSize & 3);
                }
                else
                {
                    nChunkSize = 0;
                }

                switch (nChunkHeader)
                {
                    case TextureChunk.VERSION:
                        data.Seek((int) nChunkSize, BinaryStream.SeekMode.CURRENT);
                        bHasVersion = true;
                        break;
                    case TextureChunk.HEADER:
                        // Each dimension is stored as a power of two in units of 8 pixels: a byte
                        // of 4 gives (1 << 4) * 8 = 128.
                        m_nTexWidth = (uint)(1 << data.ReadU8()) * 8; // info are not exact
                        m_nTexHeight = (uint)(1 << data.ReadU8()) * 8; // info are not exact
                        m_nTexFormat = (TexFormat) data.ReadU8();
                        data.ReadU8();
                        m_nTexUsedLines = data.ReadU16();
                        m_nTexNbrSprites = data.ReadU16();
                        break;
                    case TextureChunk.SPRITES:
                        pSpriteArray = data.ReadBytes(nChunkSize);
                        break;
                    case TextureChunk.SPRITEIDS:
                        pSpriteIDArray = data.ReadBytes(nChunkSize);
                        break;
                    case TextureChunk.FILE:
                        data.Seek((int) nChunkSize, BinaryStream.SeekMode.CURRENT);
                        break;
                    case TextureChunk.PALETTE:
                        pPaletteArray = data.ReadBytes(nChunkSize);
                        m_nPaletteSize = nChunkSize;
                        break;
                    case TextureChunk.TEXELS:
                        pTexelArray = data.ReadBytes(nChunkSize);
                        break;
                    case TextureChunk.INDEXES:
                        data.Seek((int) nChunkSize, BinaryStream.SeekMode.CURRENT);
                        break;
                    // Unknown tags are skipped only after a VERSION chunk has been seen; before
                    // that, any unrecognized tag makes Load return false.
                    default:
                        if (bHasVersion)
                        {
                            if (nChunkSize > 0)
                                data.Seek((int) nChunkSize, BinaryStream.SeekMode.CURRENT);
                        }
                        else
                            return false;
                        break;
                }
            }

            // Allocated after all chunks are read, so the header's width and used-line count are
            // known; without a HEADER chunk it uses whatever the fields already hold.
            m_pBitmapData = new uint[m_nTexWidth*m_nTexUsedLines];
            var color = new GxColor();

            // resize and create sprite array
            if (pSpriteArray != null)
            {
                uint[] pSpriteIDArray2 = null;
                if (pSpriteIDArray != null)
                {
                    // One 16-bit ID per sprite, giving the slot in m_spriteArray for the i-th
                    // sprite record.
                    pSpriteIDArray2 = new uint[m_nTexNbrSprites];
                    var spriteIDArray = new BinaryStream(pSpriteIDArray);
                    for (uint i = 0; i < m_nTexNbrSprites; i++)
                        pSpriteIDArray2[i] = spriteIDArray.ReadU16();
                }

                m_spriteArray = new GxSprite[m_nTexNbrSprites];
                var spriteArray = new BinaryStream(pSpriteArray);
                // Each record is six 16-bit fields (12 bytes): coordinate/transparency type, mode,
                // X and Y offset, width and height.
                for (uint i = 0; i < m_nTexNbrSprites; i++)
                {
                    uint nCoordTypeAndTransparencyType = spriteArray.ReadU16();
                    uint nSpriteMode = spriteArray.ReadU16();
                    int nPixelsOffsetX = (int) spriteArray.ReadU16();
                    int nPixelsOffsetY = (int) spriteArray.ReadU16();
                    int nPixelsWidth = (int) spriteArray.ReadU16();
                    int nPixelsHeight = (int) spriteArray.ReadU16();

                    // The top bit of the first field is masked off before it reaches GxSprite,
                    // e.g. 0x8003 becomes 0x0003.
                    nCoordTypeAndTransparencyType &= 0x7FFF;
                    if (pSpriteIDArray2 != null)
                        m_spriteArray[pSpriteIDArray2[i]] = new GxSprite(nCoordTypeAndTransparencyType, nSpriteMode,
                            nPixelsOffsetX, nPixelsOffsetY, nPixelsWidth, nPixelsHeight);
                    else
                        m_spriteArray[i] = new GxSprite(nCoordTypeAndTransparencyType, nSpriteMode, nPixelsOffsetX,
                            nPixelsOffsetY, nPixelsWidth, nPixelsHeight);
                }
            }

            // resize palette
            if (pPaletteArray != null)
            {
                // nChunkSize is reused here as the color count: a 32-byte palette chunk gives 16
                // BGR555 colors.
                nChunkSize = GetPaletteColors();
                m_colorArray = new GxColor[nChunkSize];
                var paletteArray = new BinaryStream(pPaletteArray);
                for (uint i = 0; i < nChunkSize; i++)
                {
                    // Each entry is decoded through the shared scratch color and then copied into
                    // a new GxColor; storing the scratch object would make every entry the same
                    // instance.
                    color.InBGR555(paletteArray.ReadU16());
                    m_colorArray[i] = new GxColor(color.GetRed(), color.GetGreen(), color.GetBlue());
                }
            }

            if (pTexelArray != null)
            {
                var texelArray = new BinaryStream(pTexelArray);

                // Only PLTT256, R8G8B8 and A8R8G8B8 are decoded; any other format leaves the
                // bitmap all zeros.
                switch (m_nTexFormat)
                {
                    // One byte per texel is used as a palette index; with no PALETTE chunk, the
                    // case exits and the bitmap stays zero.
                    case TexFormat.PLTT256:
                        if (m_colorArray == null)
                            break;
                        for (uint y = 0; y < m_nTexUsedLines; y++)
                        {
                            for (uint x = 0; x < m_nTexWidth; x++)
                            {
                                color = m_colorArray[texelArray.ReadU8()];
                                if (color == null)
                                    break;
                                m_pBitmapData[y*m_nTexWidth + x] = color.ToBGRA8888();
                            }
                        }
                        break;
                    // Three bytes per texel arrive as red, green, blue and are passed to Set in
                    // reverse order.
                    case TexFormat.R8G8B8:
                        for (uint y = 0; y < m_nTexUsedLines; y++)
                        {
                            for (uint x = 0; x < m_nTexWidth; x++)
                            {
                                byte nRed = texelArray.ReadU8();
                                byte nGreen = texelArray.ReadU8();
                                byte nBlue = texelArray.ReadU8();
                                color.Set(nBlue, nGreen, nRed);
                                m_pBitmapData[y*m_nTexWidth + x] = color.ToBGRA8888();
                            }
                        }
                        break;
                    // Four-byte texels are stored in the bitmap without any conversion.
                    case TexFormat.A8R8G8B8:
                        for (uint y = 0; y < m_nTexUsedLines; y++)
                        {
                            for (uint x = 0; x < m_nTexWidth; x++)
                            {
                                m_pBitmapData[y*m_nTexWidth + x] = texelArray.ReadU32();
                            }
                        }
                        break;
                }
            }

            m_bIsLoaded = true;
            return true;
        }

        /// <summary>
        /// Only the arrays are dropped; width, height, format and palette size keep their values.
        /// </summary>
        public void Destroy()
        {
            if (m_bIsLoaded)
            {
                m_pBitmapData = null;
                m_colorArray = null;
                m_spriteArray = null;
                m_bIsLoaded = false;
            }
        }

        public bool IsValid()
        {
            return m_bIsLoaded;
        }

        public uint GetWidth()
        {
            return m_nTexWidth;
        }

        public uint GetHeight()
        {
            return m_nTexHeight;
        }

        /// <summary>
        /// The stored size is in bytes at two bytes per color, e.g. 512 bytes gives 256 colors.
        /// </summary>
        public uint GetPaletteColors()
        {
            return m_nPaletteSize >> 1;
        }

        public GxColor GetPaletteColor(uint nIndex)
        {
            return m_colorArray[nIndex];
        }

        public GxColor[] GetPaletteColorArray()
        {
            return m_colorArray;
        }

        /// <summary>
        /// Compares in the same ToBGRA8888 form that PLTT256 decoding stores, and returns the first
        /// matching index or -1.
        /// </summary>
        public int FindPaletteColor(uint nTexel)
        {
            for (int i = 0; i < m_colorArray.Length; i++)
            {
                if (m_colorArray[i].ToBGRA8888() == nTexel)
                    return i;
            }

            return -1;
        }

        public uint GetNbrSprites()
        {
            return m_nTexNbrSprites;
        }

        public GxSprite GetSprite(uint nSprite)
        {
            if (m_spriteArray != null)
                return m_spriteArray[nSprite];

            return null;
        }

        /// <summary>
        /// Row-major index: (3, 2) in a texture 256 pixels wide is element 2 * 256 + 3 = 515.
        /// </summary>
        public void SetPixel(uint nX, uint nY, uint nColor)
        {
            m_pBitmapData[nY*m_nTexWidth + nX] = nColor;
        }

        public uint GetPixel(uint nX, uint nY)
        {
            return m_pBitmapData[nY*m_nTexWidth + nX];
        }

        public uint[] GetBitmapData()
        {
            return m_pBitmapData;
        }

        /// <summary>
        /// Copies one sprite's rectangle into a new point-filtered RGB24 texture. When U0 is
        /// greater than U1, the source is read with its axes swapped; otherwise it is a plain copy
        /// offset by (U0, V0).
        /// </summary>
        public UnityEngine.Texture2D BuildTexture2D(uint nSprite, bool bReadable = false)
        {
            var color = new GxColor();
            GxSprite sprite = GetSprite(nSprite);
            uint nWidth = sprite.GetWidth();
            uint nHeight = sprite.GetHeight();
            uint nU0 = (uint) sprite.GetU0();
            uint nV0 = (uint) sprite.GetV0();
            uint nU1 = (uint) sprite.GetU1();

            var texture = new UnityEngine.Texture2D((int) nWidth, (int) nHeight, UnityEngine.TextureFormat.RGB24,
                false);
            texture.filterMode = UnityEngine.FilterMode.Point;

            var colors = new UnityEngine.Color32[nWidth*nHeight];
            // Unity pixel arrays start at the bottom row while the bitmap starts at the top, so
            // rows are written backwards, e.g. a 4 x 3 sprite fills indexes 8, then 4, then 0.
            uint nColorIndex = (nHeight - 1)*nWidth;
            for (uint iY = 0; iY < nHeight; iY++)
            {
                for (uint iX = 0; iX < nWidth; iX++)
                {
                    // In the swapped case, source X counts down from U0 - 1 for each output row
                    // and source Y counts up from V0 for each output column.
                    uint iX2 = nU0 > nU1 ? nU0 - iY - 1 : nU0 + iX;
                    uint iY2 = nU0 > nU1 ? nV0 + iX : nV0 + iY;
                    color.InARGB8888(GetPixel(iX2, iY2));
                    colors[nColorIndex + iX] = color.GetColor32();
                }
                nColorIndex -= nWidth;
            }
            texture.SetPixels32(colors);
            // No mipmaps are built; unless bReadable is set, Unity drops the CPU-side copy, so
            // script can no longer read the pixels.
            texture.Apply(false, !bReadable);

            return texture;
        }

        /// <summary>
        /// Builds one texture per sprite index with the default non-readable setting.
        /// </summary>
        public UnityEngine.Texture2D[] BuildTexture2DArray()
        {
            var textureList = new UnityEngine.Texture2D[GetNbrSprites()];
            for (uint i = 0; i < GetNbrSprites(); i++)
                textureList[i] = BuildTexture2D(i);

            return textureList;
        }

        /// <summary>
        /// Values run from 0 in declaration order and are cast from the header's format byte.
        /// </summary>
        public enum TexFormat
        {
            NONE,
            A3I5,
            PLTT4,
            PLTT16,
            PLTT256,
            COMP4x4,
            A5I3,
            DIRECT,
            R5G6B5,
            R8G8B8,
            A1R5G5B5,
            A4R4G4B4,
            A8R8G8B8,
            DXT1,
            DXT2,
            DXT3,
            DXT4,
            DXT5,
            PVRTC2,
            PVRTC4,
            PNG,
            JPG,
        };

        /// <summary>
        /// The 32-bit tags that Load compares with each chunk header it reads.
        /// </summary>
        public enum TextureChunk
        {
            VERSION = 0x5645522E,
            HEADER = 0x54455848,
            SPRITES = 0x53505254,
            SPRITEIDS = 0x53504944,
            FILE = 0x46494C45,
            PALETTE = 0x50414C54,
            TEXELS = 0x5445584C,
            INDEXES = 0x49445853,
        };
    };
}
