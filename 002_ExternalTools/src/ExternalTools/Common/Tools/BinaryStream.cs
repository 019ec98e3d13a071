using System;
using System.Text;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
	/// <summary>
	/// Binary stream
	/// </summary>
	internal class BinaryStream {

		// Len
		public enum LenMode { SIZE8, SIZE16, SIZE32 };

		// Seek mode
		public enum SeekMode { BEGIN, END, CURRENT };

		// Bytes
		private byte[] m_pBuffer;

		// Offset
		private UInt32 m_nOffset;

		// Size
		private UInt32 m_nSize;

		/// <summary>
		/// Constructor
		/// </summary>
		public BinaryStream() {
			// Starts with 2048 bytes, and writes double the buffer when they run past its end.
			Init(2048);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public BinaryStream(UInt32 nSize) {
			Init(nSize);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public BinaryStream(byte[] pData) {
			// Wraps the caller's array without copying, so writes show up in that array until a
			// reallocation happens.
			m_pBuffer = pData;
			m_nOffset = 0;
			m_nSize = (UInt32)pData.Length;
		}

		/// <summary>
		/// Get data buffer
		/// </summary>
		public byte[] GetData() {
			return m_pBuffer;
		}

		/// <summary>
		/// Get offset
		/// </summary>
		public UInt32 GetOffset() {
			return m_nOffset;
		}

		/// <summary>
		/// Get size
		/// </summary>
		public UInt32 GetSize() {
			return m_nSize;
		}

		/// <summary>
		/// Get allocated size
		/// </summary>
		public UInt32 GetAllocated() {
			return (UInt32)m_pBuffer.Length;
		}

		/// <summary>
		/// Seek
		/// </summary>
		public Int32 Seek(int nOffset, SeekMode nMode) {
			UInt32 nNewOffset = m_nOffset;
			switch (nMode) {
				case SeekMode.BEGIN:
					nNewOffset = (UInt32)nOffset;
					break;
				case SeekMode.END:
					// END counts backwards from the written size, so Seek(4, END) on a size of 10
					// moves to offset 6.
					nNewOffset = (UInt32)(m_nSize - nOffset);
					break;
				case SeekMode.CURRENT:
					nNewOffset = (UInt32)(m_nOffset + nOffset);
					break;
				default:
					nNewOffset = 0;
					break;
			}

			// Returns old offset minus new, so a forward move yields a negative value through the
			// unsigned wraparound.
			UInt32 nMove = m_nOffset - nNewOffset;
			m_nOffset = nNewOffset;
			return (Int32)nMove;
		}

		/// <summary>
		/// Is Eof ?
		/// </summary>
		public bool IsEof() {
			// End of file is judged against the written size, not the allocated length.
			return m_nOffset >= m_nSize;
		}

		// Read things

		/// <summary>
		/// Read bool
		/// </summary>
		public bool ReadBool() {
			return ReadByte() != 0;
		}

		/// <summary>
		/// Read 8-bit int
		/// </summary>
		public byte ReadU8() {
			return ReadByte();
		}

		/// <summary>
		/// Read 16-bit int
		/// </summary>
		public UInt32 ReadU16() {
			// Little endian: the bytes 0x34 then 0x12 read as 0x1234.
			return ReadByte() | ((UInt32)ReadByte() << 8);
		}

		/// <summary>
		/// Read 32-bit int
		/// </summary>
		public UInt32 ReadU32() {
			return ReadByte() | ((UInt32)ReadByte() << 8) | ((UInt32)ReadByte() << 16) | ((UInt32)ReadByte() << 24);
		}

		/// <summary>
		/// Read 64-bit int
		/// </summary>
		public UInt64 ReadU64() {
			// The low 32 bits come first, matching WriteU64.
			return (UInt64)ReadU32() | ((UInt64)ReadU32() << 32);
		}

		/// <summary>
		/// Read string
		/// </summary>
		public string ReadString(LenMode nLenMode) {
			byte[] pBytes = ReadBuffer(nLenMode);
			return Encoding.UTF8.GetString(pBytes);
		}

		/// <summary>
		/// Read string
		/// </summary>
		public string ReadString() {
			return ReadString(LenMode.SIZE16);
		}

		/// <summary>
		/// Read string
		/// </summary>
		public string ReadString8() {
			return ReadString(LenMode.SIZE8);
		}

		/// <summary>
		/// Read bytes
		/// </summary>
		public byte[] ReadBytes(UInt32 nLen) {
			byte[] pBytes = new byte[nLen];
			if (nLen > 0) {
				// Test size
				UInt32 nMax = GetAllocated() - m_nOffset;
				if (nLen > nMax) {
					// Oops, size error
					Debug.Log("[BinaryStream] Size overflow : " + m_nSize + "/" + m_pBuffer.Length);
					nLen = nMax;
				}

				// Copy bytes
				System.Buffer.BlockCopy(m_pBuffer, (int)m_nOffset, pBytes, 0, (int)nLen);
				m_nOffset += nLen;
			}

			return pBytes;
		}

		/// <summary>
		/// Read buffer
		/// </summary>
		public byte[] ReadBuffer(LenMode nLenMode) {
			UInt32 nLen = 0;

			switch (nLenMode) {
				case LenMode.SIZE8:
					nLen = ReadU8();
					break;

				case LenMode.SIZE32:
					nLen = ReadU32();
					break;

				default:
					nLen = ReadU16();
					break;
			}

			// A length prefix wider than the data is truncated by ReadBytes, which logs it.
			return ReadBytes(nLen);
		}

		// Write things

		/// <summary>
		/// Write bool
		/// </summary>
		public void WriteBool(bool bValue) {
			WriteByte((byte)(bValue ? 1 : 0));
		}

		/// <summary>
		/// Write 8-bit int
		/// </summary>
		public void WriteU8(byte nValue) {
			WriteByte(nValue);
		}

		/// <summary>
		/// Write 16-bit int
		/// </summary>
		public void WriteU16(UInt32 nValue) {
			WriteByte((byte)(nValue & 255));
			WriteByte((byte)((nValue >> 8) & 255));
		}

		/// <summary>
		/// Write 32-bit int
		/// </summary>
		public void WriteU32(UInt32 nValue) {
			WriteByte((byte)(nValue & 255));
			WriteByte((byte)((nValue >> 8) & 255));
			WriteByte((byte)((nValue >> 16) & 255));
			WriteByte((byte)((nValue >> 24) & 255));
		}

		/// <summary>
		/// Write 64-bit int
		/// </summary>
		public void WriteU64(UInt64 nValue) {
			WriteU32((UInt32)(nValue & 0xFFFFFFFF));
			WriteU32((UInt32)(nValue >> 32));
		}

		/// <summary>
		/// Write string
		/// </summary>
		public void WriteString(string sText, LenMode nLenMode) {
			// Throws on a null string, since UTF8.GetBytes rejects null.
			WriteBuffer(Encoding.UTF8.GetBytes(sText), nLenMode);
		}

		/// <summary>
		/// Write string
		/// </summary>
		public void WriteString(string sText) {
			WriteString(sText, LenMode.SIZE16);
		}

		/// <summary>
		/// Write string
		/// </summary>
		public void WriteString8(string sText) {
			WriteString(sText, LenMode.SIZE8);
		}

		/// <summary>
		/// Write buffer
		/// </summary>
		public void WriteBytes(byte[] pBuffer) {

			// Write bytes
			int nLen = pBuffer.Length;
			for (int i = 0; i < nLen; ++i) {
				WriteByte(pBuffer[i]);
			}
		}

		/// <summary>
		/// Write buffer
		/// </summary>
		public void WriteBuffer(byte[] pBuffer, LenMode nLenMode) {

			// Write size
			UInt32 nLen = (UInt32)pBuffer.Length;
			switch (nLenMode) {
				case LenMode.SIZE8:
					// With SIZE8, lengths over 255 are truncated in the prefix while every byte is
					// still written, so the data can't be read back correctly.
					WriteU8((byte)nLen);
					break;

				case LenMode.SIZE32:
					WriteU32(nLen);
					break;

				default:
					// SIZE16 is the default and keeps only the low 16 bits of the length.
					WriteU16(nLen);
					break;
			}

			// Write bytes
			WriteBytes(pBuffer);
		}

		/// <summary>
		/// Init
		/// </summary>
		protected void Init(UInt32 nSize) {
			m_pBuffer = new byte[nSize];
			m_nOffset = 0;
			// Size counts bytes written, so it starts at zero even though the buffer is allocated.
			m_nSize = 0;
		}

		/// <summary>
		/// Re-allocate
		/// </summary>
		private void Realloc(UInt32 nSize) {
			var pNewArray = new byte[nSize];
			// Copies the old contents, because the caller only ever grows the buffer.
			Buffer.BlockCopy(m_pBuffer, 0, pNewArray, 0, m_pBuffer.Length);
			m_pBuffer = pNewArray;
		}

		/// <summary>
		/// Read byte
		/// </summary>
		private byte ReadByte() {
			if (IsEof()) {
				// Oops, size error
				Debug.Log("[BinaryStream] Size overflow : " + m_nSize + "/" + m_pBuffer.Length);

				// Reading past the end logs and yields 0 instead of throwing.
				return 0;
			}

			// Read byte
			return m_pBuffer[m_nOffset++];
		}

		/// <summary>
		/// Write byte
		/// </summary>
		private void WriteByte(byte nByte) {
			if (m_nOffset >= m_pBuffer.Length) {
				// Realloc
				UInt32 nNewSize = Math.Max((UInt32)(m_pBuffer.Length << 1), m_nOffset + 1);

				Debug.Log("[BinaryStream] Realloc from " + m_pBuffer.Length + " to " + nNewSize);
				Realloc(nNewSize);
			}

			// Write byte
			m_pBuffer[m_nOffset++] = nByte;

			// Update size
			if (m_nSize < m_nOffset) {
				// Size tracks the highest offset written, so seeking back and overwriting leaves
				// it unchanged.
				m_nSize = m_nOffset;
			}
		}
	}
}
