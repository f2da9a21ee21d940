/*
 * Reads length-prefixed strings in place from a byte buffer through IStringIterator. Reset takes
 * the buffer, the offset and one of three layouts and reads the length prefix. The indexer then
 * decodes single characters on demand, and String turns the whole value into a string.
 */
using System;
using System.Text;

namespace Fenviria.Utilities {
	class BufferStringIterator : IStringIterator {

		public enum Format { AnsiBytePrefixed, AnsiWordPrefixed, WideWordPrefixed }

    private byte[] buffer;
    private int offset = -1;
    private int length = -1;
    private Format format;
    private char[] chars = new char[1];

    public BufferStringIterator() { }

    public string String {
			get {
				switch (format) {
					case Format.AnsiBytePrefixed:
						// These helpers get the prefix position, one byte before offset for a byte
						// prefix and two for a word prefix.
						return Buffers.GetBPAnsiString(buffer, offset-1);
					case Format.AnsiWordPrefixed:
						return Buffers.GetWPAnsiString(buffer, offset - 2);
					case Format.WideWordPrefixed:
						return Buffers.GetWPUTF16String(buffer, offset - 2);
					default:
						return null;
				}
			}
		}

    public int Length {
      get { return length; }
    }

    public char this[int index] {
      get {
				char ch;
        switch (format) {
          case Format.AnsiBytePrefixed:
          case Format.AnsiWordPrefixed:
						// ANSI layouts take one byte per character, decoded with code page 1252
						// into the reused one-slot array. The wide layout reads two bytes at
						// offset + index * 2.
						Encoding.GetEncoding(1252).GetChars(buffer, offset + index, 1, chars, 0);
						ch = chars[0];
						break;
          case Format.WideWordPrefixed:
            ch = (char)Buffers.GetInt16(buffer, offset + index * 2);
						break;
					default:
						ch = '\0';
						break;
				}
				return ch;
			}
    }

    /// <summary>
    /// Until Reset runs, length and offset both stay -1.
    /// </summary>
    public void Reset(byte[] buffer, int offset, Format format) {
      this.buffer = buffer;
      this.offset = offset;
      this.format = format;
      switch (format) {
        case Format.AnsiBytePrefixed:
          length = Buffers.GetByte(buffer, 0, ref this.offset);
          break;
        case Format.AnsiWordPrefixed:
        case Format.WideWordPrefixed:
          length = Buffers.GetUInt16(buffer, 0, ref this.offset);
          break;
      }
    }
  }
}
