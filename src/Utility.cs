/*
 * Decompresses a download into a file, telling a zip archive from GZip by its first two bytes, and
 * strips HTML tags from text.
 */
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

namespace Dratavo.FenlaLia.Common
{
	public static class Utility
	{
		/// <summary>
		/// Writes the content of a GZip file, or the first file of a zip archive, to outputFile.
		/// </summary>
		public static void UncompressFile(string compressedFile, string outputFile)
		{
			using (FileStream input = File.OpenRead(compressedFile))
			{
				// A zip begins with the bytes 'P' and 'K', and anything else is read as GZip.
				// Resetting the position lets either reader see the whole file.
				bool isZip = input.ReadByte() == 'P' && input.ReadByte() == 'K';
				input.Position = 0;
				Stream source;
				if (isZip)
				{
					ZipInputStream zip = new ZipInputStream(input);
					ZipEntry entry;
					// Directory entries are skipped, so reading from zip afterwards yields that
					// first file's data.
					while ((entry = zip.GetNextEntry()) != null && !entry.IsFile) { }
					if (entry == null) throw new InvalidDataException("The archive holds no file: " + compressedFile);
					source = zip;
				}
				else
				{
					source = new GZipInputStream(input);
				}
				using (source)
				using (FileStream output = File.Create(outputFile))
				{
					source.CopyTo(output);
				}
			}
		}

		public static string StripHtmlTags(string text)
		{
			return text == null ? null : Regex.Replace(text, "<[^>]*>", string.Empty);
		}
	}
}
