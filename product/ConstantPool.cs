/*
 * Serves numeric constants by index from arrays read once out of an embedded resource, and
 * rebuilds typed arrays from serialized bytes. The first getter call runs the nested singleton's
 * static constructor. That constructor names the resource through DecodeText and reads four
 * count-prefixed sections in a fixed order: ints, longs, floats, doubles. LoadArray bypasses that
 * cache and parses one array per call.
 */
using System;
using System.IO;
using System.Reflection;


internal class ConstantPool
{
	/// <summary>
	/// Indexes the cached array directly; a key out of range throws, as in the other getters.
	/// </summary>
	public static int GetInt(int key)
	{
		return ConstantData.Instance.ints[key];
	}
	public static long GetLong(int key)
	{
		return ConstantData.Instance.longs[key];
	}
	public static float GetFloat(int key)
	{
		return ConstantData.Instance.floats[key];
	}
	public static double GetDouble(int key)
	{
		return ConstantData.Instance.doubles[key];
	}
	public static Array LoadArray(byte[] s)
	{
		var stream = u.ct(new MemoryStream(s));
		try
		{
			return ConstantData.ReadArray(stream);
		}
		finally
		{
			if (stream != null) stream.Dispose();
		}
	}
	/// <summary>
	/// Rebuilds the resource name by XOR-ing each character with a fixed key.
	/// </summary>
	public static string DecodeText()
	{
		char[] v = "\u000E=.\u0019".ToCharArray();
		int r = v.Length;
		while ((r = r - 1) >= 0)
		{
			v[r] = (char)(v[r] ^ 87);
		}
		return new string(v);
	}

	private sealed class ConstantData
	{
		private static readonly NameProvider nameProvider;
		public static readonly ConstantData Instance;
		internal int[] ints;
		internal long[] longs;
		internal float[] floats;
		internal double[] doubles;

		/// <summary>
		/// nameProvider must be set before Instance, since the private constructor calls it to
		/// locate the resource.
		/// </summary>
		static ConstantData()
		{
			nameProvider = new NameProvider(DecodeText);
			Instance = new ConstantData();
		}

		private ConstantData()
		{
			Stream sr = u.ct(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider.Invoke()));
			ReadArrays(sr);
		}

		private void ReadArrays(Stream stream)
		{
			int arrayLength;
			var reader = new BinaryReader(stream);
			// Counts are XOR-masked, and a count of zero or less leaves that array null. Elements
			// fill from the top index down, so with a count of 3 the first stored value lands at
			// index 2.
			arrayLength = reader.ReadInt32() ^ 783181959;
			if (arrayLength > 0)
			{
				ints = new int[arrayLength];
				while ((arrayLength = arrayLength - 1) >= 0)
					ints[arrayLength] = reader.ReadInt32() ^ 1649504877;
			}
			arrayLength = reader.ReadInt32() ^ 2112805397;
			// Runs at most once, since the inner loop leaves arrayLength at -1; floats and doubles
			// are stored unmasked, unlike ints and longs.
			while (arrayLength > 0)
			{
				longs = new long[arrayLength];
				while ((arrayLength = arrayLength - 1) >= 0) longs[arrayLength] = reader.ReadInt64() ^ 366880767L;
			}
			arrayLength = reader.ReadInt32() ^ 824610370;
			while (arrayLength > 0)
			{
				floats = new float[arrayLength];
				while ((arrayLength = arrayLength - 1) >= 0) floats[arrayLength] = reader.ReadSingle();
			}
			arrayLength = reader.ReadInt32() ^ 726884165;
			while (arrayLength > 0)
			{
				doubles = new double[arrayLength];
				while ((arrayLength = arrayLength - 1) >= 0) doubles[arrayLength] = reader.ReadDouble();
			}
		}

		internal static Array ReadArray(Stream stream)
		{
			var reader = new BinaryReader(stream);
			// Codes 1 and 2 return byte and char arrays without resolving the type name, which is
			// still read from the stream.
			int arrayLength = reader.ReadInt32() ^ 1670970247;
			string type = reader.ReadString();
			byte typeCode = reader.ReadByte();
			if (typeCode == 1)
			{
				byte[] buffer = new byte[arrayLength];
				reader.Read(buffer, 0, arrayLength);
				return buffer;
			}
			if (typeCode == 2)
				return reader.ReadChars(arrayLength);

			Array values = Array.CreateInstance(Type.GetType(type, true), arrayLength);
			ReadValues(typeCode, values, arrayLength, reader);
			return values;
		}

		private static void ReadValues(byte typeCode, Array values, int arrayLength, BinaryReader reader)
		{
			// An unknown type code throws InvalidOperationException at the first element; with a
			// length of zero the code is never checked.
			int r = 0;
			while (r < arrayLength)
			{
				object value;
				switch (typeCode)
				{
					case 3:
						value = reader.ReadBoolean();
						break;
					case 4:
						value = reader.ReadDouble();
						break;
					case 5:
						value = reader.ReadInt16();
						break;
					case 6:
						value = reader.ReadInt32();
						break;
					case 7:
						value = reader.ReadInt64();
						break;
					case 8:
						value = reader.ReadSByte();
						break;
					case 9:
						value = reader.ReadSingle();
						break;
					case 10:
						value = reader.ReadUInt16();
						break;
					case 11:
						value = reader.ReadUInt32();
						break;
					case 12:
						value = reader.ReadUInt64();
						break;
					case 13:
						value = reader.ReadDecimal();
						break;
					default:
						throw new InvalidOperationException();
				}

				values.SetValue(value, r++);
			}
		}
	}

	private delegate string NameProvider();
}
