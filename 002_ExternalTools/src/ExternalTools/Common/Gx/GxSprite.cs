namespace ExternalTools.Common.Gx {
    /// <summary>
    /// Sprite with uv
    /// </summary>
    internal sealed class GxSprite {
    
	    // Width
	    private uint m_nWidth;

	    // Height
	    private uint m_nHeight;

	    // U0
	    private int m_nU0;
    	
	    // v0
	    private int m_nV0;
    	
	    // u1
	    private int m_nU1;
    	
	    // v1
	    private int m_nV1;

	    /// <summary>
	    /// Constructor
	    /// </summary>
        public GxSprite(uint nWidth, uint nHeight, int nU0, int nV0, int nU1, int nV1) {
            // The size is set before the UV coordinates; the two setters are independent and can
            // be called again later.
            SetSize(nWidth, nHeight);
            SetUV(nU0, nV0, nU1, nV1);
        }

	    /// <summary>
	    /// Set size
	    /// </summary>
        public void SetSize(uint nWidth, uint nHeight) {
            // Width and height are unsigned, while the UV corners are signed and may be negative.
            m_nWidth = nWidth;
            m_nHeight = nHeight;
        }

        /// <summary>
        /// Set UV
        /// </summary>
        public void SetUV(int nU0, int nV0, int nU1, int nV1) {
            // U0 and V0 are one corner and U1 and V1 the opposite corner; the order of the two
            // corners is never checked.
            m_nU0 = nU0;
            m_nV0 = nV0;
            m_nU1 = nU1;
            m_nV1 = nV1;
        }

        /// <summary>
        /// Get width
        /// </summary>
        public uint GetWidth() {
            return m_nWidth;
        }
    	
        /// <summary>
        /// Get height
        /// </summary>
        public uint GetHeight() {
            return m_nHeight;
        }
    	
        /// <summary>
        /// Get U0
        /// </summary>
        public int GetU0() {
            return m_nU0;
        }
    	
        /// <summary>
        /// Get V0
        /// </summary>
        public int GetV0() {
            return m_nV0;
        }
    	
        /// <summary>
        /// Get U1
        /// </summary>
        public int GetU1() {
            return m_nU1;
        }
    	
        /// <summary>
        /// Get V1
        /// </summary>
        public int GetV1() {
            return m_nV1;
        }
    }
}
