/*
 * Writes uncompressed tar archives and reads them in two steps that share a ListOrExtractStorage.
 * CreateArchive writes a 512-byte header for each file followed by its data padded to whole
 * blocks, then the folder headers and two zero blocks. MyExtract only scans the headers, recording
 * each entry's name, size, time and data offset. MyExtract_SkipOrExtract then handles one entry
 * per call by seeking to that offset, and ListOrExtract drives both steps; each reading call
 * returns the number of entries left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ionic
{
	/// <summary>
	/// The project's own tar code: writes POSIX ustar archives and reads ustar and GNU ones (with GNU long names).
	/// </summary>
	public class Tar
	{
		const int BlockSize = 512;
		static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public enum TarCompression
		{
			None
		}

		public class Options
		{
			public TarCompression Compression { get; set; }
			/// <summary>
			/// When false, an existing file is left as it is and reported as skipped.
			/// </summary>
			public bool Overwrite { get; set; }
		}

		public class TarEntry
		{
			public string Name { get; internal set; }
			public long Size { get; internal set; }
			public DateTime Mtime { get; internal set; }
			public bool IsDirectory { get; internal set; }
			internal long DataOffset;
		}

		/// <summary>
		/// The state of one extraction: the archive (copied to a temporary file where it cannot seek), its entries and the current one.
		/// </summary>
		public class ListOrExtractStorage
		{
			internal Stream Archive;
			internal bool OwnsArchive;
			internal List<TarEntry> Entries = new List<TarEntry>();
			internal int Current;
			internal string Destination;
			internal Options Options;
		}

		/// <summary>
		/// files and directoriesInArchive are parallel arrays: file C:\a\x.txt with directory
		/// "docs\sub\" is stored as "docs/sub/x.txt", and an empty directory puts the file at the
		/// top level.
		/// </summary>
		public static void CreateArchive(Stream output, string[] files, string[] directoriesInArchive, string[] folders, Options options)
		{
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fi = new FileInfo(files[i]);
				string directory = directoriesInArchive[i].Replace('\\', '/').Trim('/');
				string name = directory.Length > 0 ? directory + "/" + fi.Name : fi.Name;
				WriteHeader(output, name, '0', fi.Length, fi.LastWriteTimeUtc);
				using (FileStream input = fi.OpenRead())
				{
					input.CopyTo(output);
				}
				WritePadding(output, fi.Length);
			}
			foreach (string folder in folders)
			{
				WriteHeader(output, folder.Replace('\\', '/').Trim('/') + "/", '5', 0, DateTime.UtcNow);
			}
			output.Write(new byte[BlockSize * 2], 0, BlockSize * 2);
		}

		static void WriteHeader(Stream output, string name, char type, long size, DateTime mtimeUtc)
		{
			byte[] nameBytes = Encoding.UTF8.GetBytes(name);
			string prefix = "";
			if (nameBytes.Length > 100)
			{
				// ustar: the part before a '/' goes into the 155-byte prefix field, else a GNU long-name entry comes first
				int cut = name.LastIndexOf('/', name.Length - 2);
				while (cut > 0 && Encoding.UTF8.GetByteCount(name.Substring(cut + 1)) > 100)
				{
					cut = name.LastIndexOf('/', cut - 1);
				}
				if (cut > 0 && Encoding.UTF8.GetByteCount(name.Substring(0, cut)) <= 155)
				{
					prefix = name.Substring(0, cut);
					name = name.Substring(cut + 1);
				}
				else
				{
					// The L entry's data is the full UTF-8 name plus a closing zero; the real
					// header then holds only its first 100 bytes.
					byte[] longName = new byte[nameBytes.Length + 1];
					Array.Copy(nameBytes, longName, nameBytes.Length);
					WriteHeader(output, "././@LongLink", 'L', longName.Length, Epoch);
					output.Write(longName, 0, longName.Length);
					WritePadding(output, longName.Length);
					name = Encoding.UTF8.GetString(nameBytes, 0, 100);
				}
			}

			byte[] header = new byte[BlockSize];
			Put(header, 0, 100, name);
			Put(header, 100, 8, Convert.ToString(type == '5' ? 493 : 420, 8).PadLeft(7, '0'));
			Put(header, 108, 8, "0000000");
			Put(header, 116, 8, "0000000");
			Put(header, 124, 12, Convert.ToString(size, 8).PadLeft(11, '0'));
			Put(header, 136, 12, Convert.ToString((long)(mtimeUtc - Epoch).TotalSeconds, 8).PadLeft(11, '0'));
			header[156] = (byte)type;
			// In C#, "\000" is a NUL followed by "00", which gives the POSIX magic and version;
			// the L header uses the GNU form, "ustar" followed by two spaces.
			Put(header, 257, 8, type == 'L' ? "ustar  " : "ustar\000");
			Put(header, 345, 155, prefix);
			// The checksum is summed with its own field set to eight spaces, then written as six
			// octal digits, a NUL and a space: a sum of 4000 gives "007640".
			Put(header, 148, 8, "        ");
			int sum = 0;
			foreach (byte b in header)
			{
				sum += b;
			}
			Put(header, 148, 8, Convert.ToString(sum, 8).PadLeft(6, '0') + "\0 ");
			output.Write(header, 0, BlockSize);
		}

		static void Put(byte[] header, int offset, int length, string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			Array.Copy(bytes, 0, header, offset, Math.Min(bytes.Length, length));
		}

		static void WritePadding(Stream output, long size)
		{
			// A 700-byte file leaves a remainder of 188, so 324 zero bytes follow; a size that is
			// a multiple of 512 needs no padding.
			int rest = (int)(size % BlockSize);
			if (rest > 0)
			{
				output.Write(new byte[BlockSize - rest], 0, BlockSize - rest);
			}
		}

		/// <summary>
		/// The entries are copied before stepping. With wantExtract false, every entry is still
		/// stepped over, which also closes a temporary copy at the end.
		/// </summary>
		public static List<TarEntry> ListOrExtract(Stream input, string destination, bool wantExtract, Options options)
		{
			ListOrExtractStorage storage = null;
			MyExtract(ref storage, input, destination, options);
			List<TarEntry> entries = new List<TarEntry>(storage.Entries);
			string path = null;
			bool skipped = !wantExtract;
			bool isFolder = false;
			while (storage.Current < storage.Entries.Count)
			{
				MyExtract_SkipOrExtract(storage, ref path, ref skipped, ref isFolder);
				skipped = !wantExtract;
			}
			return entries;
		}

		public static int MyExtract(ref ListOrExtractStorage storage, Stream input, string destination, Options options)
		{
			storage = new ListOrExtractStorage { Archive = input, Destination = destination, Options = options };
			if (!input.CanSeek)
			{
				// Extraction seeks back to each entry's data, so an unseekable input is first
				// copied to a temporary file that is deleted when closed.
				storage.Archive = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
				storage.OwnsArchive = true;
				input.CopyTo(storage.Archive);
				storage.Archive.Position = 0;
			}

			Stream archive = storage.Archive;
			byte[] header = new byte[BlockSize];
			string longName = null;
			while (ReadBlock(archive, header) && header[0] != 0)
			{
				long size = ParseNumber(header, 124, 12);
				char type = (char)header[156];
				long dataOffset = archive.Position;
				// Only types L, 0, NUL, 7 and 5 are used; others, such as links, are passed over
				// by the position step below.
				if (type == 'L')
				{
					byte[] nameBytes = new byte[size];
					ReadBlock(archive, nameBytes);
					longName = Text(nameBytes, 0, nameBytes.Length);
				}
				else if (type == '0' || type == '\0' || type == '7' || type == '5')
				{
					string name = Text(header, 0, 100);
					// The prefix counts only when the magic reads "ustar" up to its NUL: POSIX
					// headers do, while GNU ones with "ustar " do not.
					string prefix = Text(header, 257, 6) == "ustar" ? Text(header, 345, 155) : "";
					if (longName != null)
					{
						name = longName;
					}
					else if (prefix.Length > 0)
					{
						name = prefix + "/" + name;
					}
					longName = null;
					storage.Entries.Add(new TarEntry
					{
						Name = name,
						Size = type == '5' ? 0 : size,
						Mtime = Epoch.AddSeconds(ParseNumber(header, 136, 12)),
						IsDirectory = type == '5' || name.EndsWith("/"),
						DataOffset = dataOffset
					});
				}
				// Skips the data rounded up to whole blocks: size 700 moves (700 + 511) / 512 *
				// 512 = 1024 bytes on, and size 0 moves none.
				archive.Position = dataOffset + (size + BlockSize - 1) / BlockSize * BlockSize;
			}
			return CloseWhenDone(storage);
		}

		public static void MyExtract_GetCurrentItem(ListOrExtractStorage storage, ref string name, ref bool isFolder)
		{
			TarEntry entry = storage.Entries[storage.Current];
			name = entry.Name;
			isFolder = entry.IsDirectory;
		}

		/// <summary>
		/// skipped comes in as the caller's choice, and true only computes path and isFolder. It
		/// also comes back true for an existing file that was not overwritten. Current advances
		/// unless an exception is thrown.
		/// </summary>
		public static int MyExtract_SkipOrExtract(ListOrExtractStorage storage, ref string path, ref bool skipped, ref bool isFolder)
		{
			TarEntry entry = storage.Entries[storage.Current];
			isFolder = entry.IsDirectory;
			path = Path.Combine(storage.Destination, entry.Name.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
			if (!skipped)
			{
				// A name that IsInsideFolder rejects ends the extraction with an IOException,
				// before anything is written and before Current moves.
				if (!AutomationWorkshopServiceNet.CAutomationWorkshopCompression.IsInsideFolder(storage.Destination, entry.Name))
				{
					throw new IOException("Invalid file name \"" + entry.Name + "\" in archive.");
				}
				if (entry.IsDirectory)
				{
					Directory.CreateDirectory(path);
				}
				else if (File.Exists(path) && !storage.Options.Overwrite)
				{
					skipped = true;
				}
				else
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					storage.Archive.Position = entry.DataOffset;
					using (FileStream output = File.Create(path))
					{
						byte[] buffer = new byte[65536];
						long left = entry.Size;
						int n;
						while (left > 0 && (n = storage.Archive.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
						{
							output.Write(buffer, 0, n);
							left -= n;
						}
					}
					File.SetLastWriteTimeUtc(path, entry.Mtime);
				}
			}
			storage.Current++;
			return CloseWhenDone(storage);
		}

		static int CloseWhenDone(ListOrExtractStorage storage)
		{
			int left = storage.Entries.Count - storage.Current;
			if (left == 0 && storage.OwnsArchive)
			{
				storage.Archive.Dispose();
			}
			return left;
		}

		static bool ReadBlock(Stream input, byte[] block)
		{
			int read = 0;
			int n;
			while (read < block.Length && (n = input.Read(block, read, block.Length - read)) > 0)
			{
				read += n;
			}
			return read == block.Length;
		}

		static string Text(byte[] bytes, int offset, int length)
		{
			int end = Array.IndexOf(bytes, (byte)0, offset, length);
			return Encoding.UTF8.GetString(bytes, offset, (end < 0 ? offset + length : end) - offset);
		}

		static long ParseNumber(byte[] header, int offset, int length)
		{
			long value = 0;
			// A set high bit marks GNU base-256: the following bytes are big-endian, so a field
			// ending in 02 00 after zeros gives 512.
			if ((header[offset] & 0x80) != 0)
			{
				// GNU base-256 for large numbers
				for (int i = offset + 1; i < offset + length; i++)
				{
					value = (value << 8) | header[i];
				}
				return value;
			}
			string text = Text(header, offset, length).Trim(' ', '\0');
			// Octal text with spaces and NULs trimmed: "00000001750 " gives 1000, and an empty
			// field gives 0.
			return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
		}
	}
}
