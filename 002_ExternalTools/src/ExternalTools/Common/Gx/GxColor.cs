using System;
using UnityEngine;

namespace ExternalTools.Common.Gx {
	/// <summary>
	/// Color
	/// </summary>
	internal sealed class GxColor {

		// R
		private byte m_nR;

		// G
		private byte m_nG;

		// B
		private byte m_nB;

		// A
		private byte m_nA;

		/// <summary>
		/// Constructor
		/// </summary>
		public GxColor() {
			Set(0, 0, 0);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public GxColor(byte nRed, byte nGreen, byte nBlue) {
			Set(nRed, nGreen, nBlue);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public GxColor(byte nRed, byte nGreen, byte nBlue, byte nAlpha) {
			Set(nRed, nGreen, nBlue, nAlpha);
		}

		/// <summary>
		/// Set
		/// </summary>
		public void Set(byte nRed, byte nGreen, byte nBlue) {
			m_nR = nRed;
			m_nG = nGreen;
			m_nB = nBlue;
			// Alpha defaults to fully opaque when only red, green and blue are given.
			m_nA = 255;
		}

		/// <summary>
		/// Set
		/// </summary>
		public void Set(byte nRed, byte nGreen, byte nBlue, byte nAlpha) {
			m_nR = nRed;
			m_nG = nGreen;
			m_nB = nBlue;
			m_nA = nAlpha;
		}

		/// <summary>
		/// Clone
		/// </summary>
		public GxColor Clone() {
			return new GxColor(m_nR, m_nG, m_nB, m_nA);
		}

		/// <summary>
		/// Get color 32
		/// </summary>
		public Color32 GetColor32() {
			return new Color32(m_nR, m_nG, m_nB, m_nA);
		}

		/// <summary>
		/// Get R
		/// </summary>
		public byte GetRed() {
			return m_nR;
		}

		/// <summary>
		/// Get G
		/// </summary>
		public byte GetGreen() {
			return m_nG;
		}

		/// <summary>
		/// Get B
		/// </summary>
		public byte GetBlue() {
			return m_nB;
		}

		/// <summary>
		/// Get A
		/// </summary>
		public byte GetAlpha() {
			return m_nA;
		}

		/// <summary>
		/// Get luminance
		/// </summary>
		public float GetLuminance() {
			// Weighted sum of the channels scaled to 0..1; white gives (255*0.299 + 255*0.587 +
			// 255*0.114) / 255 = 1.0.
			return (m_nR * 0.299f + m_nG * 0.587f + m_nB * 0.114f) / 255;
		}

		/// <summary>
		/// Convert to RGB888
		/// </summary>
		public uint ToRGB888() {
			// Red sits in the low byte, so red 0x12, green 0x34 and blue 0x56 give 0x563412.
			return (uint)(m_nR + (m_nG << 8) + (m_nB << 16));
		}

		/// <summary>
		/// Convert to BGR888
		/// </summary>
		public uint ToBGR888() {
			return (uint)(m_nB + (m_nG << 8) + (m_nR << 16));
		}

		/// <summary>
		/// Convert to RGBA8888
		/// </summary>
		public uint ToRGBA8888() {
			// Any colour with red and blue at or above 248 and zero green packs to 0, whatever its
			// alpha.
			if (m_nR >= 248 && m_nG == 0 && m_nB >= 248) {
				return 0;
			}
			return (uint)(m_nR + (m_nG << 8) + (m_nB << 16) + (m_nA << 24));
		}

		/// <summary>
		/// Convert to BGRA8888
		/// </summary>
		public uint ToBGRA8888() {
			// Uses the same rule as ToRGBA8888, so such colours also pack to 0 here.
			if (m_nR >= 248 && m_nG == 0 && m_nB >= 248) {
				return 0;
			}
			return (uint)(m_nB + (m_nG << 8) + (m_nR << 16) + (m_nA << 24));
		}

		/// <summary>
		/// Convert to RGB555
		/// </summary>
		public uint ToRGB555() {
			// Channels are shifted down to 5 bits before packing, so each stays in its own
			// field.
			return (uint)((m_nR >> 3) + ((m_nG >> 3) << 5) + ((m_nB >> 3) << 10));
		}

		/// <summary>
		/// Set from RGB888
		/// </summary>
		public void InRGB888(uint nVal) {
			// Blue is read from the low byte, so this is the reverse byte order of ToRGB888.
			m_nB = (byte)(nVal & 255); nVal >>= 8;
			m_nG = (byte)(nVal & 255); nVal >>= 8;
			m_nR = (byte)(nVal & 255);
			m_nA = 255;
		}

		/// <summary>
		/// Set from ARGB8888
		/// </summary>
		public void InARGB8888(uint nVal) {
			m_nB = (byte)(nVal & 255); nVal >>= 8;
			m_nG = (byte)(nVal & 255); nVal >>= 8;
			m_nR = (byte)(nVal & 255); nVal >>= 8;
			m_nA = (byte)(nVal & 255);
		}

		/// <summary>
		/// Set from ABGR8888
		/// </summary>
		public void InABGR8888(uint nVal) {
			m_nR = (byte)(nVal & 255); nVal >>= 8;
			m_nG = (byte)(nVal & 255); nVal >>= 8;
			m_nB = (byte)(nVal & 255); nVal >>= 8;
			m_nA = (byte)(nVal & 255);
		}

		/// <summary>
		/// Set from BGR555
		/// </summary>
		public void InBGR555(uint nVal) {
			// Each 5-bit field is shifted left by 3, so 31 becomes 248 and the low three bits are
			// always zero.
			m_nR = (byte)((nVal & 31) << 3); nVal >>= 5;
			m_nG = (byte)((nVal & 31) << 3); nVal >>= 5;
			m_nB = (byte)((nVal & 31) << 3); nVal >>= 5;
			m_nA = 255;
		}

		/// <summary>
		/// Set from ABGR1555
		/// </summary>
		public void InABGR1555(uint nVal) {
			m_nR = (byte)((nVal & 31) << 3); nVal >>= 5;
			m_nG = (byte)((nVal & 31) << 3); nVal >>= 5;
			m_nB = (byte)((nVal & 31) << 3); nVal >>= 5;
			// The top bit becomes either fully opaque or fully transparent.
			m_nA = (byte)((nVal & 1) > 0 ? 0xFF : 0);
		}
	}
}
