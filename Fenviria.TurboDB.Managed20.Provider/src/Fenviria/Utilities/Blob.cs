using System;

namespace Fenviria.Utilities
{
	/// <summary>
	/// A growable byte buffer. Data may be longer than Length; only the first Length bytes count.
	/// </summary>
	internal class Blob
	{
		private byte[] data;
		private int length;

		public Blob()
		{
			data = new byte[0];
		}

		public Blob(byte[] data)
		{
			this.data = data;
			length = data.Length;
		}

		public byte[] Data { get { return data; } }

		public int Length { get { return length; } }

		public int Capacity
		{
			get { return data.Length; }
			set { SetCapacity(value); }
		}

		/// <summary>
		/// Grows the buffer to hold at least capacity bytes, keeping its contents.
		/// </summary>
		public void SetCapacity(int capacity)
		{
			if (capacity > data.Length)
				Array.Resize(ref data, capacity);
		}

		public void Clear()
		{
			length = 0;
		}

		public void Append(byte[] source, int offset, int count)
		{
			if (length + count > data.Length)
				SetCapacity(Math.Max(length + count, 2 * data.Length));
			Array.Copy(source, offset, data, length, count);
			length += count;
		}

		/// <summary>
		/// Copies count bytes from position sourceOffset of the blob to the target.
		/// </summary>
		public void CopyTo(byte[] target, int targetOffset, int sourceOffset, int count)
		{
			Array.Copy(data, sourceOffset, target, targetOffset, count);
		}

		/// <summary>
		/// Compares byte by byte; a shorter blob that is a prefix of the other is less, null is least.
		/// </summary>
		public int CompareTo(Blob other)
		{
			if (other == null)
				return 1;
			int count = Math.Min(length, other.length);
			for (int i = 0; i < count; i++)
				if (data[i] != other.data[i])
					return data[i] < other.data[i] ? -1 : 1;
			return length.CompareTo(other.length);
		}
	}
}
