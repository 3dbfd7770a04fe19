/*
 * Maps integer keys to strings read once from an embedded resource; each key derives from the byte
 * offset at which its string starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;


internal sealed class Strings
{
	public static string Lookup(int key)
	{
		return StringTable.Instance.Get(key);
	}

	public static string Decrypt(int key)
	{
		// Builds the resource name by XOR-ing each character with a fixed value and the key; the
		// table passes 0.
		char[] chars = "\"\u0015\u001B4>".ToCharArray();
		int index = chars.Length;
		while ((index = index - 1) >= 0)
		{
			chars[index] = (char)(chars[index] ^ 86 ^ key);
		}
		return new string(chars);
	}

	private sealed class StringTable
	{
		private static readonly StringDecoder decoder;
		public static readonly StringTable Instance;
		private Dictionary<int, string> table;

		static StringTable()
		{
			decoder = new StringDecoder(Decrypt);
			Instance = new StringTable();
		}

		private StringTable()
		{
			Stream stream = u.ct(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder.Invoke(0)));
			var reader = new BinaryReader(stream);
			long length = stream.Length;
			table = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// Position is read before ReadString advances it, so the string at offset 0 gets
				// key (0 + 25) ^ 39300 = 39325.
				table.Add(((int)stream.Position + 25) ^ 39300, reader.ReadString());
			}
		}

		public string Get(int key)
		{
			return table[key];
		}
	}

	private delegate string StringDecoder(int key);
}
