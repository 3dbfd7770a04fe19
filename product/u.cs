using System.IO;

internal static class u
{
	/// <summary>
	/// Hands the stream on as it is.
	/// </summary>
	internal static Stream ct(Stream stream)
	{
		return stream;
	}
}
