using System;
using System.Text;

namespace Fenviria.Utilities
{
	/// <summary>
	/// Binary helpers behind pages, records and headers. Numbers are little-endian. Ansi text is
	/// code page 1252, one byte per character, as BufferStringIterator reads it. UTF-16 text is
	/// two bytes per character. The length prefix of a string counts characters: one byte for BP
	/// strings, an unsigned word for WP strings. SZ strings end with a zero byte.
	/// </summary>
	/// <remarks>
	/// An overload with <c>ref int position</c> works at offset + position and moves position
	/// behind what it read or wrote.
	/// </remarks>
	internal static class Buffers
	{
		private static readonly Encoding ansi = Encoding.GetEncoding(1252);
		private static readonly char[] ansiChars = CreateAnsiChars();

		private static char[] CreateAnsiChars()
		{
			byte[] bytes = new byte[256];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = (byte)i;
			return ansi.GetChars(bytes);
		}

		#region Integers

		/// <summary>
		/// Reads the byte at offset.
		/// </summary>
		public static byte GetByte(this byte[] buffer, int offset)
		{
			return buffer[offset];
		}

		/// <summary>
		/// Reads the byte at offset + position and moves position by 1.
		/// </summary>
		public static byte GetByte(this byte[] buffer, int offset, ref int position)
		{
			byte result = buffer[offset + position];
			position += 1;
			return result;
		}

		/// <summary>
		/// Writes the byte at offset. Returns the number of bytes written, 1.
		/// </summary>
		public static int SetByte(this byte[] buffer, int offset, byte value)
		{
			buffer[offset] = value;
			return 1;
		}

		/// <summary>
		/// Writes the byte at offset + position and moves position by 1.
		/// </summary>
		public static void SetByte(this byte[] buffer, int offset, ref int position, byte value)
		{
			buffer[offset + position] = value;
			position += 1;
		}

		/// <summary>
		/// Reads a little-endian Int16 at offset.
		/// </summary>
		public static Int16 GetInt16(this byte[] buffer, int offset)
		{
			return (Int16)(buffer[offset] | (buffer[offset + 1] << 8));
		}

		/// <summary>
		/// Reads a little-endian Int16 at offset + position and moves position by 2.
		/// </summary>
		public static Int16 GetInt16(this byte[] buffer, int offset, ref int position)
		{
			Int16 result = GetInt16(buffer, offset + position);
			position += 2;
			return result;
		}

		/// <summary>
		/// Writes a little-endian Int16 at offset.
		/// </summary>
		public static void SetInt16(this byte[] buffer, int offset, Int16 value)
		{
			buffer[offset] = (byte)value;
			buffer[offset + 1] = (byte)(value >> 8);
		}

		/// <summary>
		/// Writes a little-endian Int16 at offset + position and moves position by 2.
		/// </summary>
		public static void SetInt16(this byte[] buffer, int offset, ref int position, Int16 value)
		{
			SetInt16(buffer, offset + position, value);
			position += 2;
		}

		/// <summary>
		/// Reads a little-endian UInt16 at offset.
		/// </summary>
		public static UInt16 GetUInt16(this byte[] buffer, int offset)
		{
			return (UInt16)(buffer[offset] | (buffer[offset + 1] << 8));
		}

		/// <summary>
		/// Reads a little-endian UInt16 at offset + position and moves position by 2.
		/// </summary>
		public static UInt16 GetUInt16(this byte[] buffer, int offset, ref int position)
		{
			UInt16 result = GetUInt16(buffer, offset + position);
			position += 2;
			return result;
		}

		/// <summary>
		/// Reads a little-endian Int32 at offset.
		/// </summary>
		public static Int32 GetInt32(this byte[] buffer, int offset)
		{
			return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
		}

		/// <summary>
		/// Reads a little-endian Int32 at offset + position and moves position by 4.
		/// </summary>
		public static Int32 GetInt32(this byte[] buffer, int offset, ref int position)
		{
			Int32 result = GetInt32(buffer, offset + position);
			position += 4;
			return result;
		}

		/// <summary>
		/// Writes a little-endian Int32 at offset.
		/// </summary>
		public static void SetInt32(this byte[] buffer, int offset, Int32 value)
		{
			buffer[offset] = (byte)value;
			buffer[offset + 1] = (byte)(value >> 8);
			buffer[offset + 2] = (byte)(value >> 16);
			buffer[offset + 3] = (byte)(value >> 24);
		}

		/// <summary>
		/// Writes a little-endian Int32 at offset + position and moves position by 4.
		/// </summary>
		public static void SetInt32(this byte[] buffer, int offset, ref int position, Int32 value)
		{
			SetInt32(buffer, offset + position, value);
			position += 4;
		}

		/// <summary>
		/// Reads a little-endian UInt32 at offset.
		/// </summary>
		public static UInt32 GetUInt32(this byte[] buffer, int offset)
		{
			return (UInt32)GetInt32(buffer, offset);
		}

		/// <summary>
		/// Reads a little-endian Int64 at offset.
		/// </summary>
		public static Int64 GetInt64(this byte[] buffer, int offset)
		{
			return (Int64)(UInt32)GetInt32(buffer, offset) | ((Int64)GetInt32(buffer, offset + 4) << 32);
		}

		/// <summary>
		/// Writes a little-endian Int64 at offset.
		/// </summary>
		public static void SetInt64(this byte[] buffer, int offset, Int64 value)
		{
			SetInt32(buffer, offset, (Int32)value);
			SetInt32(buffer, offset + 4, (Int32)(value >> 32));
		}

		#endregion

		#region Double and Guid

		/// <summary>
		/// Reads an 8-byte IEEE double at offset, stored little-endian.
		/// </summary>
		public static double GetDouble(this byte[] buffer, int offset)
		{
			return BitConverter.Int64BitsToDouble(GetInt64(buffer, offset));
		}

		/// <summary>
		/// Writes an 8-byte IEEE double at offset, little-endian.
		/// </summary>
		public static void SetDouble(this byte[] buffer, int offset, double value)
		{
			SetInt64(buffer, offset, BitConverter.DoubleToInt64Bits(value));
		}

		/// <summary>
		/// Reads a 16-byte Guid at offset, in the layout of Guid.ToByteArray.
		/// </summary>
		public static Guid GetGuid(this byte[] buffer, int offset)
		{
			return new Guid(GetInt32(buffer, offset), GetInt16(buffer, offset + 4), GetInt16(buffer, offset + 6),
				buffer[offset + 8], buffer[offset + 9], buffer[offset + 10], buffer[offset + 11],
				buffer[offset + 12], buffer[offset + 13], buffer[offset + 14], buffer[offset + 15]);
		}

		/// <summary>
		/// Writes a 16-byte Guid at offset, in the layout of Guid.ToByteArray.
		/// </summary>
		public static void SetGuid(this byte[] buffer, int offset, Guid value)
		{
			Array.Copy(value.ToByteArray(), 0, buffer, offset, 16);
		}

		#endregion

		#region Byte blocks

		/// <summary>
		/// Copies count bytes from offset into destination at destinationIndex.
		/// </summary>
		public static void GetBytes(this byte[] buffer, int offset, byte[] destination, int destinationIndex, int count)
		{
			Array.Copy(buffer, offset, destination, destinationIndex, count);
		}

		/// <summary>
		/// Copies count bytes of source, from sourceIndex, to offset.
		/// </summary>
		public static void SetBytes(this byte[] buffer, int offset, byte[] source, int sourceIndex, int count)
		{
			Array.Copy(source, sourceIndex, buffer, offset, count);
		}

		/// <summary>
		/// Moves count bytes within the buffer; the ranges may overlap.
		/// </summary>
		public static void MoveBytes(this byte[] buffer, int fromOffset, int toOffset, int count)
		{
			Array.Copy(buffer, fromOffset, buffer, toOffset, count);
		}

		/// <summary>
		/// Copies count bytes from source at sourceOffset to destination at destinationOffset.
		/// </summary>
		public static void Copy(this byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
		{
			Array.Copy(source, sourceOffset, destination, destinationOffset, count);
		}

		/// <summary>
		/// Compares count bytes as an unsigned little-endian number, so the last byte weighs most.
		/// Returns -1, 0 or 1.
		/// </summary>
		/// <remarks>
		/// Index keys of dates, times, links and record numbers are stored little-endian, and this
		/// order makes them sort by value.
		/// </remarks>
		public static int CompareBytes(this byte[] buffer1, int offset1, byte[] buffer2, int offset2, int count)
		{
			for (int i = count - 1; i >= 0; i--)
			{
				byte b1 = buffer1[offset1 + i];
				byte b2 = buffer2[offset2 + i];
				if (b1 != b2)
					return (b1 < b2) ? -1 : 1;
			}
			return 0;
		}

		/// <summary>
		/// Makes the buffer hold at least size bytes from position on; a new, larger array keeps
		/// the contents.
		/// </summary>
		public static void EnsureBufferSize(ref byte[] buffer, int position, int size)
		{
			int required = position + size;
			if (buffer == null)
				buffer = new byte[required];
			else if (buffer.Length < required)
				Array.Resize(ref buffer, required);
		}

		/// <summary>
		/// Sets count bytes from offset to value.
		/// </summary>
		public static void Initialize(this byte[] buffer, int offset, byte value, int count)
		{
			if (value == 0)
				Array.Clear(buffer, offset, count);
			else
				for (int i = offset; i < offset + count; i++)
					buffer[i] = value;
		}

		#endregion

		#region Chars

		/// <summary>
		/// Reads one Ansi character at offset.
		/// </summary>
		public static char GetChar8(this byte[] buffer, int offset)
		{
			return ansiChars[buffer[offset]];
		}

		/// <summary>
		/// Writes one Ansi character at offset.
		/// </summary>
		public static void SetChar8(this byte[] buffer, int offset, char value)
		{
			if (value < 0x80)
				buffer[offset] = (byte)value;
			else
				ansi.GetBytes(new char[] { value }, 0, 1, buffer, offset);
		}

		/// <summary>
		/// Reads count UTF-16 characters at offset + position into chars at charIndex and moves
		/// position by 2 * count.
		/// </summary>
		public static void GetChars(this byte[] buffer, int offset, ref int position, char[] chars, int charIndex, int count)
		{
			for (int i = 0; i < count; i++)
				chars[charIndex + i] = (char)GetUInt16(buffer, offset + position + 2 * i);
			position += 2 * count;
		}

		#endregion

		#region Strings

		/// <summary>
		/// Reads an Ansi string with a 1-byte length prefix at offset.
		/// </summary>
		public static string GetBPAnsiString(this byte[] buffer, int offset)
		{
			return ansi.GetString(buffer, offset + 1, buffer[offset]);
		}

		/// <summary>
		/// Writes an Ansi string with a 1-byte length prefix at offset, cut to maxLength and 255
		/// characters. A null string is written empty.
		/// </summary>
		public static void SetBPAnsiString(this byte[] buffer, int offset, string value, int maxLength)
		{
			value = value ?? string.Empty;
			int length = Math.Max(0, Math.Min(value.Length, Math.Min(maxLength, Byte.MaxValue)));
			buffer[offset] = (byte)ansi.GetBytes(value, 0, length, buffer, offset + 1);
		}

		/// <summary>
		/// Reads an Ansi string with a 2-byte length prefix at offset.
		/// </summary>
		public static string GetWPAnsiString(this byte[] buffer, int offset)
		{
			return ansi.GetString(buffer, offset + 2, GetUInt16(buffer, offset));
		}

		/// <summary>
		/// Reads an Ansi string with a 2-byte length prefix at offset + position and moves position
		/// behind it.
		/// </summary>
		public static string GetWPAnsiString(this byte[] buffer, int offset, ref int position)
		{
			string result = GetWPAnsiString(buffer, offset + position);
			position += 2 + result.Length;
			return result;
		}

		/// <summary>
		/// Writes an Ansi string with a 2-byte length prefix at offset, cut to maxLength and 65535
		/// characters. A null string is written empty. Returns the number of bytes written,
		/// prefix included.
		/// </summary>
		public static int SetWPAnsiString(this byte[] buffer, int offset, string value, int maxLength)
		{
			value = value ?? string.Empty;
			int length = Math.Max(0, Math.Min(value.Length, Math.Min(maxLength, UInt16.MaxValue)));
			int count = ansi.GetBytes(value, 0, length, buffer, offset + 2);
			SetInt16(buffer, offset, (Int16)count);
			return 2 + count;
		}

		/// <summary>
		/// Writes an Ansi string with a 2-byte length prefix at offset + position, cut to maxLength
		/// characters, and moves position behind it.
		/// </summary>
		public static void SetWPAnsiString(this byte[] buffer, int offset, ref int position, string value, int maxLength)
		{
			position += SetWPAnsiString(buffer, offset + position, value, maxLength);
		}

		/// <summary>
		/// Reads a UTF-16 string with a 2-byte length prefix at offset.
		/// </summary>
		public static string GetWPUTF16String(this byte[] buffer, int offset)
		{
			int length = GetUInt16(buffer, offset);
			char[] chars = new char[length];
			int position = 2;
			GetChars(buffer, offset, ref position, chars, 0, length);
			return new string(chars);
		}

		/// <summary>
		/// Reads a UTF-16 string with a 2-byte length prefix at offset + position and moves
		/// position behind it.
		/// </summary>
		public static string GetWPUTF16String(this byte[] buffer, int offset, ref int position)
		{
			string result = GetWPUTF16String(buffer, offset + position);
			position += 2 + 2 * result.Length;
			return result;
		}

		/// <summary>
		/// Writes a UTF-16 string with a 2-byte length prefix at offset, cut to maxLength and 65535
		/// characters. A null string is written empty. Returns the number of bytes written,
		/// prefix included.
		/// </summary>
		public static int SetWPUTF16String(this byte[] buffer, int offset, string value, int maxLength)
		{
			value = value ?? string.Empty;
			int length = Math.Max(0, Math.Min(value.Length, Math.Min(maxLength, UInt16.MaxValue)));
			SetInt16(buffer, offset, (Int16)length);
			for (int i = 0; i < length; i++)
				SetInt16(buffer, offset + 2 + 2 * i, (Int16)value[i]);
			return 2 + 2 * length;
		}

		/// <summary>
		/// Writes a UTF-16 string with a 2-byte length prefix at offset + position, cut to
		/// maxLength characters, and moves position behind it.
		/// </summary>
		public static void SetWPUTF16String(this byte[] buffer, int offset, ref int position, string value, int maxLength)
		{
			position += SetWPUTF16String(buffer, offset + position, value, maxLength);
		}

		/// <summary>
		/// Reads a zero-terminated Ansi string at offset; without a zero byte it ends with the
		/// buffer.
		/// </summary>
		public static string GetSZString(this byte[] buffer, int offset)
		{
			int end = Array.IndexOf(buffer, (byte)0, offset);
			if (end < 0)
				end = buffer.Length;
			return ansi.GetString(buffer, offset, end - offset);
		}

		/// <summary>
		/// Writes a zero-terminated Ansi string at offset, cut to maxLength characters; the zero
		/// byte follows them. A null string is written empty.
		/// </summary>
		public static void SetSZString(this byte[] buffer, int offset, string value, int maxLength)
		{
			value = value ?? string.Empty;
			int length = Math.Max(0, Math.Min(value.Length, maxLength));
			int count = ansi.GetBytes(value, 0, length, buffer, offset);
			buffer[offset + count] = 0;
		}

		#endregion
	}
}
