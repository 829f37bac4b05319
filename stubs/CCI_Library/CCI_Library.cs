// Stand-in for the maker's utility library (CCI_Library): the SIMPL+ bool helper, the
// string/byte conversions and the growable byte buffer that the library calls.
using System.Collections.Generic;
using System.Text;

namespace CCI_Library
{
	public static class CrestronSimplPlusHelper
	{
		public static ushort ToCrestronBool(bool value)
		{
			return (ushort)(value ? 1 : 0);
		}
	}

	/// <summary>
	/// One byte per char, each char's low eight bits.
	/// </summary>
	public static class StringUtil
	{
		public static byte[] toByteArray(string text)
		{
			byte[] bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
				bytes[i] = (byte)text[i];
			return bytes;
		}

		public static string toString(byte[] bytes)
		{
			StringBuilder text = new StringBuilder(bytes.Length);
			foreach (byte b in bytes)
				text.Append((char)b);
			return text.ToString();
		}
	}

	/// <summary>
	/// Ranges run from start up to, not including, end.
	/// </summary>
	public class ByteBuffer
	{
		private readonly List<byte> bytes = new List<byte>();

		public void Append(byte[] data, int count)
		{
			for (int i = 0; i < count; i++)
				bytes.Add(data[i]);
		}

		public int IndexOf(byte value)
		{
			return bytes.IndexOf(value);
		}

		public int Length()
		{
			return bytes.Count;
		}

		public ByteBuffer SubByteBuffer(int start, int end)
		{
			ByteBuffer part = new ByteBuffer();
			part.bytes.AddRange(bytes.GetRange(start, end - start));
			return part;
		}

		public void Delete(int start, int end)
		{
			bytes.RemoveRange(start, end - start);
		}

		public byte ByteAt(int index)
		{
			return bytes[index];
		}

		public void SetByteAt(int index, byte value)
		{
			bytes[index] = value;
		}

		public byte[] ToArray()
		{
			return bytes.ToArray();
		}

		public void DeleteAll(byte value)
		{
			bytes.RemoveAll(x => x == value);
		}

		public bool Contains(string text)
		{
			return ToString().Contains(text);
		}

		public void Clear()
		{
			bytes.Clear();
		}

		public override string ToString()
		{
			return StringUtil.toString(bytes.ToArray());
		}
	}
}
