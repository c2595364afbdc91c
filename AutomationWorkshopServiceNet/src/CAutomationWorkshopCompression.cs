/*
 * Creates and reads zip, tar, tar.gz, tar.bz2, gz and bz2 archives through the Ionic libraries for
 * COM callers, and reports failures through the ref result and errorText parameters instead of
 * exceptions. Compress and GetInfo are single calls. Extraction is a stateful sequence: Uncompress
 * opens the archive and fills the instance fields, then GetCurrentFilename and UncompressOne are
 * called once per entry while their return value counts down the entries left, and UncompressFree
 * disposes the open streams and the zip file. The archive kind arrives as an integer mapped onto
 * ArchiveType, and the Auto value does nothing in every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Ionic.Zip;
using Ionic.Zlib;
using Ionic.BZip2;

namespace AutomationWorkshopServiceNet
{
	/// <summary>
	/// The fields below carry one extraction session between calls, so each instance serves one
	/// archive at a time.
	/// </summary>
	[Guid("7DC03971-E372-4A16-B954-1D2800FD6536")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class CAutomationWorkshopCompression:IAutomationWorkshopCompression 
	{
		/// <summary>
		/// Chunk size, 64 KiB, for copying data through the gz and bz2 streams.
		/// </summary>
		const int SmallZipBuffer = 65536;
		const string ErrorInvalidZipFile = "Invalid zip file.";
		/// <summary>
		/// Entries still to handle in the current extraction: set by Uncompress, decremented by
		/// each zip UncompressOneZip call, and returned by GetCurrentFilename.
		/// </summary>
		int filesRemaining = 0;
		private bool useFolderStructure = true;
		ZipFile zipFile = null;
		/// <summary>
		/// Enumerator over zipFile; Uncompress advances it once so Current already holds the first
		/// entry before any per-entry call.
		/// </summary>
		System.Collections.IEnumerator zipIter = null;
		/// <summary>
		/// Target paths are built by plain concatenation with entry names, so this folder must end
		/// with a directory separator.
		/// </summary>
		string destinationFolder;
		string password = null;
		bool replaceExistingFiles = false;

		/// <summary>
		/// Numeric values match the integer archive type passed by callers: 0 Auto, 1 Zip, 2 Tar, 3
		/// TarGz, 4 TarBz2, 5 Gz, 6 Bz2.
		/// </summary>
		enum ArchiveType
		{
			Auto, Zip, Tar, TarGz, TarBz2, Gz, Bz2
		}
		ArchiveType archiveType = ArchiveType.Auto;

		string archiveFilename;
		/// <summary>
		/// Name of the single output file for gz and bz2, derived by GetGzOrBz2Filename.
		/// </summary>
		string gzOrBz2Filename;
		/// <summary>
		/// Stream the tar entries are read from: the file itself for plain tar, or the
		/// decompressing wrapper for tar.gz and tar.bz2.
		/// </summary>
		Stream tarFile = null;
		/// <summary>
		/// Underlying file beneath the decompressing wrapper, kept so UncompressFree can dispose
		/// it.
		/// </summary>
		Stream tarBz2GzStream = null;
		/// <summary>
		/// Extraction state returned by Ionic.Tar.MyExtract and passed back to each per-entry tar
		/// call.
		/// </summary>
		Ionic.Tar.ListOrExtractStorage tarStorage = null;

		public CAutomationWorkshopCompression()
		{
		}

		/// <summary>
		/// Builds the archive named by archiveFile and catches every failure into result and
		/// errorText. The return value is intSuccess only when a zip already existed and was
		/// updated; it is 2 in all other cases, errors included.
		/// </summary>
		public int Compress(ref int result, ref string errorText, string fileListToZip, string pathListInZip, string folderListToZip, string pathFolderListInZip, string listSeparator, string archiveFile, int archiveType_p, int compressionLevel, int encryptionType, string password, bool unicode, bool zip64, bool volumeSplit, long volumeSize, string tempFolder)
		{
			result = Globals.intSuccess;
			ArchiveType archiveType = (ArchiveType)archiveType_p;
			bool updateMode = false;
			try
			{
				switch (archiveType)
				{
					case ArchiveType.Zip:
						CompressZip(fileListToZip, pathListInZip, folderListToZip, listSeparator, archiveFile, compressionLevel, encryptionType, password, unicode, zip64, volumeSplit, ref volumeSize, tempFolder, ref updateMode);
						break;
					case ArchiveType.Tar:
						{
							// Tar, tar.gz, tar.bz2, gz and bz2 refuse to overwrite an existing
							// archive; only zip opens an existing file for update.
							CheckAndThrowAlreadyExist(archiveFile);
							using (FileStream creatingFile = File.Create(archiveFile))
							{
								string[] splitToZip = new string[0];
								string[] splitInZip = new string[0];
								string[] foldersToZip = new string[0];
								GetListsForCompress(fileListToZip, pathListInZip, folderListToZip, ref splitToZip, ref splitInZip, ref foldersToZip, listSeparator);
								Ionic.Tar.Options options = new Ionic.Tar.Options();
								options.Compression = Ionic.Tar.TarCompression.None;
								Ionic.Tar.CreateArchive(creatingFile, splitToZip, splitInZip, foldersToZip, options  );
							}
						}
						break;
					case ArchiveType.TarGz:
					case ArchiveType.TarBz2:
						{
							CheckAndThrowAlreadyExist(archiveFile);
							using (FileStream creatingFile = File.Create(archiveFile))
							{
								// The tar writer sees only the compressing stream, so the tar
								// bytes are gzip or bzip2 compressed as they are written. This
								// stream is disposed before the file, which flushes the compressed
								// trailer.
								using (Stream compressStream = archiveType == ArchiveType.TarGz ? (Stream)new GZipStream(creatingFile, CompressionMode.Compress, IntToCompressionLevel(compressionLevel)) : (Stream)new BZip2OutputStream(creatingFile))
								{
									string[] splitToZip = new string[0];
									string[] splitInZip = new string[0];
									string[] foldersToZip = new string[0];
									GetListsForCompress(fileListToZip, pathListInZip, folderListToZip, ref splitToZip, ref splitInZip, ref foldersToZip, listSeparator);
									Ionic.Tar.Options options = new Ionic.Tar.Options();
									options.Compression = Ionic.Tar.TarCompression.None;
									Ionic.Tar.CreateArchive(compressStream, splitToZip, splitInZip, foldersToZip, options );
								}
							}
						}
						break;
					case ArchiveType.Gz:
					case ArchiveType.Bz2:
						{
							// Gz and bz2 hold one file, so fileListToZip is taken as a single path
							// rather than a separated list.
							using (FileStream inFile = System.IO.File.OpenRead(fileListToZip))
							{
								CheckAndThrowAlreadyExist(archiveFile);
								using (FileStream outFile = File.Create(archiveFile))
								{
									using (Stream fs = archiveType == ArchiveType.Gz ? (Stream)new GZipStream(outFile, CompressionMode.Compress, IntToCompressionLevel(compressionLevel)) : (Stream)new BZip2OutputStream(outFile))
									{

										byte[] buffer = new byte[SmallZipBuffer];
										int n;
										// The copy ends when Read returns 0 at the end of the
										// input.
										while ((n = inFile.Read(buffer, 0, buffer.Length)) > 0)
										{
											fs.Write(buffer, 0, n);
										}
									}
								}
							}
						}
						break;
					case ArchiveType.Auto:
						break;
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}

			return updateMode ? Globals.intSuccess : 2;
		}

		/// <summary>
		/// StringSplitOptions.None keeps empty items, so positions in the file list and the path
		/// list stay paired. An empty list string leaves its array as passed in, which here is
		/// empty.
		/// </summary>
		private void GetListsForCompress(string fileListToZip, string pathListInZip,
		    string folderListToZip, ref string[] splitToZip, ref string[] splitInZip,
		    ref string[] foldersToZip, string listSeparator)
		{
			if (fileListToZip.Length > 0)
			{
				splitToZip = fileListToZip.Split(new string[] {listSeparator}, StringSplitOptions.None);
				splitInZip = pathListInZip.Split(new string[] {listSeparator}, StringSplitOptions.None);
			}
			if (folderListToZip.Length > 0)
			{
				foldersToZip = folderListToZip.Split(new string[] {listSeparator}, StringSplitOptions.None);
			}
		}

		private static void CheckAndThrowAlreadyExist(string archiveFile)
		{
			if (File.Exists(archiveFile))
			{
				throw new Exception("File \"" + archiveFile + "\" already exists");
			}
		}

		/// <summary>
		/// Maps the caller's level: 0 is best compression, 1 default, 2 best speed and 3 none; any
		/// other value falls back to default.
		/// </summary>
		private static CompressionLevel IntToCompressionLevel(int compressionLevel)
		{
			switch (compressionLevel)
			{
				case 0:
					return CompressionLevel.BestCompression;
				case 1:
					return CompressionLevel.Default;
				case 2:
					return CompressionLevel.BestSpeed;
				case 3:
					return CompressionLevel.None;
			}
			return CompressionLevel.Default;
		}

		/// <summary>
		/// Opens archiveFile for update if it exists, otherwise starts a new zip. It then applies
		/// the encoding, Zip64, splitting and encryption settings, adds the listed files and folder
		/// entries, and saves. updateMode tells the caller which of the two paths was taken.
		/// </summary>
		private static void CompressZip(string fileListToZip, string pathListInZip, string folderListToZip, string listSeparator,
		    string archiveFile, int compressionLevel, int encryptionType, string password, bool unicode,
		    bool zip64, bool volumeSplit, ref long volumeSize, string tempFolder, ref bool updateMode)
		{
			updateMode = File.Exists(archiveFile);
			using (ZipFile zip = updateMode ? ZipFile.Read(archiveFile) : new ZipFile())
			{
				zip.CompressionMethod = CompressionMethod.Deflate;
				zip.CompressionLevel = IntToCompressionLevel(compressionLevel);
				if (unicode)
				{
					zip.AlternateEncoding = Encoding.GetEncoding("utf-8");
					zip.AlternateEncodingUsage = ZipOption.Always;
				}
				else
				{
					zip.AlternateEncodingUsage = ZipOption.Never;
				}

				if (zip64)
				{
					zip.UseZip64WhenSaving = Zip64Option.Always;
				}
				else
				{
					zip.UseZip64WhenSaving = Zip64Option.Never;
				}

				// The segment size is clamped to the range 64 KiB through int.MaxValue before the
				// int cast: 10000 becomes 65536, and 5000000000 becomes 2147483647.
				if (volumeSplit)
				{
					if (volumeSize > int.MaxValue)
					{
						volumeSize = int.MaxValue;
					}
					if (volumeSize < 64 * 1024)
					{
						volumeSize = 64 * 1024;
					}
					zip.MaxOutputSegmentSize = (int)volumeSize;
				}

				zip.Password = password;

				// Encryption type 0 is AES-256, 1 is AES-128, 2 is the traditional PKZIP scheme
				// and 3 means no password. Other values keep the library's default Encryption
				// together with the given password.
				switch (encryptionType)
				{
					case 0:
						zip.Encryption = EncryptionAlgorithm.WinZipAes256;
						break;
					case 1:
						zip.Encryption = EncryptionAlgorithm.WinZipAes128;
						break;
					case 2:
						zip.Encryption = EncryptionAlgorithm.PkzipWeak;
						break;
					case 3:
						zip.Password = null;
						break;

					default:
						break;
				}
				// An empty password disables protection, whatever encryption type was chosen.
				if (password == null || password == "")
				{
					zip.Password = null;
				}

				zip.EmitTimesInWindowsFormatWhenSaving = true;
				zip.EmitTimesInUnixFormatWhenSaving = false;
				zip.AddDirectoryWillTraverseReparsePoints = false;
				zip.TempFileFolder = tempFolder;
				// A threshold of -1 turns parallel deflate off.
				zip.ParallelDeflateThreshold = -1;


				if (fileListToZip.Length > 0)
				{
					string[] splitToZip = fileListToZip.Split(new string[]{listSeparator}, StringSplitOptions.None);
					string[] splitInZip = pathListInZip.Split(new string[]{listSeparator}, StringSplitOptions.None);
					// Iterates over the path list, so each file is paired with the in-archive
					// folder at the same index.
					for (int i = 0; i < splitInZip.Length; i++)
					{
						if (updateMode)
						{
							// In update mode the entry name is rebuilt to test whether it already
							// exists. For C:\data\a.txt the folder is C:\data and namePos steps
							// past the backslash to 8, giving a.txt. For C:\a.txt the folder C:\
							// already ends in a backslash, so no extra step is taken.
							string filenamePath = Path.GetDirectoryName(splitToZip[i]);
							int namePos = filenamePath.Length;
							if (!filenamePath.EndsWith("\\"))
							{
								namePos++;
							}
							// The clamp keeps Substring in range when the path has no file name
							// part.
							if (namePos >= splitToZip[i].Length)
							{
								namePos = splitToZip[i].Length;
							}
							// the entry's name: its path in the archive, then the file's name
							string nameOnly = Path.Combine(splitInZip[i], splitToZip[i].Substring(namePos));
							// Names not yet in the archive are added; names that already exist are
							// replaced in place.
							if (zip[nameOnly] == null)
							{
								zip.AddFile(splitToZip[i], splitInZip[i]);
							}
							else
							{
								zip.UpdateFile(splitToZip[i], splitInZip[i]);
							}
						}
						else
						{
							zip.AddFile(splitToZip[i], splitInZip[i]);
						}
					}
				}

				if (folderListToZip.Length > 0)
				{
					string[] splitToZip = folderListToZip.Split(new string[] { listSeparator }, StringSplitOptions.None);
					for (int i = 0; i < splitToZip.Length; i++)
					{
						// Folder list items become directory entries by name only; nothing is read
						// from disk for them.
						zip.AddDirectoryByName(splitToZip[i]);
					}
				}
				
				zip.Save(archiveFile);
			}
		}

		/// <summary>
		/// Fills the file count, the total sizes and a pipe-separated list of entry names with
		/// backslashes; sizes are -1 where the format does not give them. The outputs are written
		/// even after an error and hold whatever was gathered; the return value is always 777.
		/// </summary>
		public int GetInfo(ref int result, ref string errorText, string archiveFile, ref string listOfFiles, ref long numberOfFiles_p, ref long compressedSize_p, ref long uncompressedSize_p, int archiveType_p)
		{
			result = Globals.intSuccess;
			List<string> names = new List<string>();
			long numberOfFiles = 0;
			long compressedSize = 0;
			long uncompressedSize = 0;
			try
			{
				// Stored in the field, so this also changes the archive type seen by later
				// per-entry calls.
				this.archiveType = (ArchiveType)archiveType_p;
				switch (this.archiveType)
				{
					case ArchiveType.Zip:
						using (ZipFile zip = ZipFile.Read(archiveFile))
						{
							foreach (ZipEntry ent in zip)
							{
								numberOfFiles++;
								compressedSize += ent.CompressedSize;
								uncompressedSize += ent.UncompressedSize;
								names.Add(ent.FileName.Replace('/', '\\'));
							}
						}
						break;
					case ArchiveType.Tar:
					case ArchiveType.TarBz2:
					case ArchiveType.TarGz:
						if (archiveType == ArchiveType.Tar)
						{
							tarFile = File.Open(archiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
						}
						else
						{
							tarBz2GzStream = File.Open(archiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
							// false means disposing the wrapper also closes the underlying file.
							tarFile = (archiveType == ArchiveType.TarGz) ? (Stream)new GZipStream(tarBz2GzStream, CompressionMode.Decompress, false) : (Stream)new BZip2InputStream(tarBz2GzStream);
						}
						foreach (Ionic.Tar.TarEntry item in Ionic.Tar.ListOrExtract(tarFile, string.Empty, false, new Ionic.Tar.Options()))
						{ 
							numberOfFiles++;
							names.Add(item.Name.Replace('/', '\\'));
						}
						compressedSize = -1;
						uncompressedSize = -1;
						int i = 0;
						string s = string.Empty;
						// Disposes the tar streams opened above; it also releases any zip
						// extraction still open on this instance.
						UncompressFree(ref i, ref s);
						break;
					case ArchiveType.Gz:
					case ArchiveType.Bz2:
						numberOfFiles = 1;
						compressedSize = -1;
						uncompressedSize = -1;
						// Gz and bz2 carry no listing, so the reported name is the archive's file
						// name without its extension.
						names.Add(GetGzOrBz2Filename(archiveFile, archiveType == ArchiveType.Gz ? ".gz" : ".bz2"));
						break;
					case ArchiveType.Auto:
						break;
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			numberOfFiles_p = numberOfFiles;
			compressedSize_p = compressedSize;
			uncompressedSize_p = uncompressedSize;
			listOfFiles = string.Join("|", names.ToArray());
			return 777;
		}


		/// <summary>
		/// Starts an extraction session: stores the options in fields, opens the archive and
		/// returns the number of entries to process, which UncompressOne then counts down. Gz and
		/// bz2 only record names here; their data is read in UncompressOne.
		/// </summary>
		public int Uncompress(ref int result, ref string errorText, string extractFilesMask, string destinationFolder_p, string listSeparator, string archiveFile, int archiveType_p, string password_p, bool replaceExisting, bool useFolderStructure_p, string tempFolder)
		{
			result = Globals.intSuccess;
			archiveType = (ArchiveType)archiveType_p;
			try
			{
				switch (archiveType)
				{
					case ArchiveType.Zip:
						this.zipFile = ZipFile.Read(archiveFile);
						this.password = password_p;
						this.zipFile.TempFileFolder = tempFolder;
						filesRemaining = this.zipFile.Entries.Count;
						zipIter = this.zipFile.GetEnumerator();
						replaceExistingFiles = replaceExisting;

						useFolderStructure = useFolderStructure_p;

						// The enumerator is advanced here so that the first UncompressOneZip call
						// finds Current set. An archive whose Entries count is nonzero but that
						// yields no entry is reported as invalid.
						if (!zipIter.MoveNext() && filesRemaining != 0)
						{
							result = Globals.intError;
							errorText = ErrorInvalidZipFile;
						}
						destinationFolder = destinationFolder_p;
						break;
					case ArchiveType.Tar:
					case ArchiveType.TarBz2:
					case ArchiveType.TarGz:
						if (archiveType == ArchiveType.Tar)
						{
							tarFile = File.Open(archiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
						}
						else
						{
							tarBz2GzStream = File.Open(archiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
							tarFile = (archiveType == ArchiveType.TarGz) ? (Stream)new GZipStream(tarBz2GzStream, CompressionMode.Decompress, false) : (Stream)new BZip2InputStream(tarBz2GzStream);
						}
						destinationFolder = destinationFolder_p;
						replaceExistingFiles = replaceExisting;
						useFolderStructure = useFolderStructure_p;
						tarStorage = null;
						Ionic.Tar.Options options = new Ionic.Tar.Options();
						options.Overwrite = replaceExisting;
						// The value Ionic.Tar.MyExtract returns becomes the remaining count, and
						// tarStorage receives the state used by the per-entry tar calls.
						filesRemaining = Ionic.Tar.MyExtract(ref tarStorage, tarFile, destinationFolder_p, options );
						break;
					case ArchiveType.Gz:
						filesRemaining = 1;
						replaceExistingFiles = replaceExisting;
						destinationFolder = destinationFolder_p;
						archiveFilename = archiveFile;
						gzOrBz2Filename = GetGzOrBz2Filename(archiveFilename, ".gz");
						break;
					case ArchiveType.Bz2:
						filesRemaining = 1;
						replaceExistingFiles = replaceExisting;
						destinationFolder = destinationFolder_p;
						archiveFilename = archiveFile;
						gzOrBz2Filename = GetGzOrBz2Filename(archiveFilename, ".bz2");

						break;
					case ArchiveType.Auto:
						break;
				}

			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}

			return filesRemaining;
		}

		/// <summary>
		/// Strips a matching extension case-insensitively, otherwise appends .extracted, then keeps
		/// only the file name. C:\in\data.txt.gz gives data.txt, and C:\in\data gives
		/// data.extracted.
		/// </summary>
		private string GetGzOrBz2Filename(string archiveFilename, string ext)
		{
			string s;
			if (archiveFilename.Length > 3 && archiveFilename.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase))
			{
				s = archiveFilename.Substring(0, archiveFilename.Length - ext.Length);
			}
			else
			{
				s = archiveFilename + ".extracted";
			}
			s = Path.GetFileName(s);
			return s;
		}

		/// <summary>
		/// Reports the entry UncompressOne would handle next, without advancing; the return value
		/// is the session's remaining count.
		/// </summary>
		public int GetCurrentFilename(ref int result, ref string errorText, ref string filename, ref bool isFolder)
		{
			result = Globals.intSuccess;
			try
			{
				switch (this.archiveType)
				{
					case ArchiveType.Zip:
						if (this.zipFile != null && this.zipIter != null)
						{
							ZipEntry entry = (ZipEntry)this.zipIter.Current;
							isFolder = entry.IsDirectory;
							filename = entry.FileName.Replace('/', '\\');
						}
						break;
					case ArchiveType.Tar:
					case ArchiveType.TarBz2:
					case ArchiveType.TarGz:
						// The incoming filename is passed in as the starting value of the tar
						// lookup.
						string filenameTar = filename;
						Ionic.Tar.MyExtract_GetCurrentItem(tarStorage, ref filenameTar, ref isFolder);
						filename = filenameTar.Replace('/', '\\');
						break;
					case ArchiveType.Gz:
						isFolder = false;
						filename = gzOrBz2Filename;
						break;
					case ArchiveType.Bz2:
						isFolder = false;
						filename = gzOrBz2Filename;

						break;
					case ArchiveType.Auto:
						break;
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			return this.filesRemaining;
		}

		/// <summary>
		/// Handles the current entry and returns the count still left, which for gz and bz2 is 0
		/// after the one file. On success errorText doubles as an output carrying the target path
		/// or the entry name.
		/// </summary>
		public int UncompressOne(ref int result, ref string errorText, ref bool skipped, ref bool isFolder)
		{
			result = Globals.intSuccess;
			bool extracting = false;
			try
			{
				switch (this.archiveType)
				{
					case ArchiveType.Zip:
						return UncompressOneZip(ref result, ref errorText, ref skipped, ref isFolder);
					case ArchiveType.Tar:
					case ArchiveType.TarBz2:
					case ArchiveType.TarGz:

						string filenameTar = null;
						// A caller-flagged folder is skipped when folder structure is off.
						if (isFolder && !useFolderStructure)
						{
							skipped = true;
						}

						int filesLeft = Ionic.Tar.MyExtract_SkipOrExtract(tarStorage, ref filenameTar, ref skipped, ref isFolder);

						if (filenameTar != null)
						{
							errorText = filenameTar.Replace('/', '\\');
						}
						return filesLeft;
					case ArchiveType.Gz:
					case ArchiveType.Bz2:
						// The target path is stored in errorText so the catch block below can
						// delete a partly written file.
						if (File.Exists(errorText = destinationFolder + gzOrBz2Filename) && !this.replaceExistingFiles)
						{
							// check file existence
							isFolder = false;
							skipped = true;
							return 0;
						}
						using (FileStream inFile = File.OpenRead(archiveFilename))
						{
							using (Stream stream = archiveType == ArchiveType.Gz ? (Stream)new GZipStream(inFile, CompressionMode.Decompress, false) : (Stream)new BZip2InputStream(inFile))
							{
								using (FileStream fs = File.Create(errorText = destinationFolder + gzOrBz2Filename))
								{
									// From here a file exists at the target, so a later failure
									// deletes it; a failure before this point leaves any existing
									// file untouched.
									extracting = true;
									byte[] buffer = new byte[SmallZipBuffer];
									int n;
									while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
									{
										fs.Write(buffer, 0, n);
									}
								}
							}
						}
						isFolder = false;
						skipped = false;
						return 0;
					case ArchiveType.Auto:
						break;
				}
			}
			catch (Exception ex)
			{
				if (extracting)
				{
					try
					{
						System.IO.File.Delete(errorText);
					}
					catch (System.Exception)
					{
					}
				}

				result = Globals.intError;
				errorText = ex.Message;
			}
			return 0;
		}

		/// <summary>
		/// Extracts the current zip entry, advances the iterator and returns the decremented count.
		/// With folder structure on, the library writes under destinationFolder. With it off,
		/// folder entries are skipped and each file is flattened to its bare name, written to a
		/// uniquely named temp file in destinationFolder and then moved to the target.
		/// </summary>
		private int UncompressOneZip(ref int result, ref string errorText, ref bool skipped, ref bool isFolder)
		{
			// explicitly saved to temporary file, because it could throw an exception (in zip extract), (ERROR: BadState)
			string temporaryFilename = null;

			try
			{
				if (this.zipFile != null && this.zipIter != null)
				{
					ZipEntry entry = (ZipEntry)this.zipIter.Current;
					isFolder = entry.IsDirectory;
					string relativeName = entry.FileName.Replace('/', '\\');
					errorText = this.destinationFolder + relativeName;

					if (!useFolderStructure && entry.IsDirectory == false)
					{
						string s = entry.FileName;

						// Either separator may mark the path, so the later of the two wins:
						// dir/sub/a.txt becomes a.txt.
						int i = s.LastIndexOf('/');
						int j = s.LastIndexOf('\\');
						i = System.Math.Max(i, j);

						if (i > -1)
						{
							// entry has some path
							// strip path
							s = s.Substring(i+1);
						}

						errorText = this.destinationFolder + s;
						relativeName = s;
					}

					// Rejects names that resolve outside destinationFolder, such as ..\x.txt,
					// before anything is written.
					if (!IsInsideFolder(this.destinationFolder, relativeName))
					{
						throw new Exception("Invalid file name \"" + entry.FileName + "\" in archive.");
					}

					// A skipped flag already set by the caller also prevents extraction, since the
					// else branch runs only when it is false.
					if ((!useFolderStructure && (entry.IsDirectory)) || (File.Exists(errorText) && !this.replaceExistingFiles))
					{
						// check file existence
						skipped = true;
					}
					else if (!skipped)
					{
						if (this.password == null || this.password == "")
						{
							if (useFolderStructure)
							{
								entry.Extract(this.destinationFolder, this.replaceExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw);
							}
							else
							{
								temporaryFilename = MyGetTempFilenameAndCheckIfTargetExists(destinationFolder, errorText, this.replaceExistingFiles);
								using (FileStream outFileStream = new FileStream(temporaryFilename, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
								{
									entry.Extract(outFileStream);
								}
								MyDeleteAndMove(temporaryFilename, errorText, replaceExistingFiles);
							}
						}
						else
						{
							if (useFolderStructure)
							{
								entry.ExtractWithPassword(this.destinationFolder, this.replaceExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw, password);
							}
							else
							{
								temporaryFilename = MyGetTempFilenameAndCheckIfTargetExists(destinationFolder, errorText, this.replaceExistingFiles);
								using (FileStream outFileStream = new FileStream(temporaryFilename, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
								{
									entry.ExtractWithPassword(outFileStream, password);
								}
								MyDeleteAndMove(temporaryFilename, errorText, replaceExistingFiles);
							}
						}
					}

					// Running out of entries before the last counted one marks the archive
					// invalid, but the count is still decremented.
					if (!this.zipIter.MoveNext() && this.filesRemaining != 1)
					{
						result = Globals.intError;
						errorText = ErrorInvalidZipFile;
						return --this.filesRemaining;
					}
				}
			}
			catch (Exception)
			{
				// The partly written temp file is deleted before the exception is passed up to
				// UncompressOne.
				if (temporaryFilename != null)
				{
					try
					{
						System.IO.File.Delete(temporaryFilename);
					}
					catch (System.Exception)
					{
					}
				}

				throw;
			}
			return --this.filesRemaining;

		}


		/// <summary>
		/// Resolves both paths and checks, case-insensitively, that the target lies within the base
		/// folder; an empty folder means the current directory. With folder C:\out, a.txt gives
		/// true, ..\b.txt resolves to C:\b.txt and gives false, and an empty name resolves to
		/// C:\out itself, matches the equality test and gives true.
		/// </summary>
		internal static bool IsInsideFolder(string folder, string relativeName)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator stops a sibling such as C:\outside from passing the prefix
			// test.
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(folder) ? "." : folder, relativeName));
			if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) && string.Equals(fullPath + Path.DirectorySeparatorChar, basePath, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// File.Move does not overwrite, so an existing target is deleted first when replacement is
		/// allowed.
		/// </summary>
		private void MyDeleteAndMove(string temporaryFilename, string filename, bool replaceExistingFiles)
		{
			// check file existence
			if (System.IO.File.Exists(filename) & replaceExistingFiles)
			{
				// if already exists and replacement is allowed, then delete
				System.IO.File.Delete(filename);
			}
			System.IO.File.Move(temporaryFilename, filename);
		}

		/// <summary>
		/// The existence check runs before any data is extracted, so a name conflict fails without
		/// writing to the temp file.
		/// </summary>
		private string MyGetTempFilenameAndCheckIfTargetExists(string destinationFolder, string filename, bool replaceExistingFiles)
		{
			string temporaryFilename = MyGetTemporaryFileName(destinationFolder);

			// check file existence
			if (System.IO.File.Exists(filename) && !replaceExistingFiles)
			{
				throw new System.Exception("File \"" + filename + "\" already exists.");
			}
			return temporaryFilename;
		}

		/// <summary>
		/// Makes up to 100 attempts to find an unused name of the form destinationFolder, then 32
		/// hex digits from a new GUID, then .tmp.
		/// </summary>
		private string MyGetTemporaryFileName(string destinationFolder)
		{
			int loopProtector = 100;
			string temporaryFilename;
			do
			{
				loopProtector--;
				if (loopProtector < 0)
				{
					throw new Exception("GUID gen error 83749");
				}
				temporaryFilename = destinationFolder + System.Guid.NewGuid().ToString().Replace("-", "") + @".tmp";
			}
			while (System.IO.File.Exists(temporaryFilename));
			return temporaryFilename;
		}

		/// <summary>
		/// Disposes the underlying file and then the tar stream, disposes the tar archive only when
		/// tarStorage reports that it owns it, and clears every session field. Any disposal error
		/// is ignored; result is set to success and 777 is returned.
		/// </summary>
		public int UncompressFree(ref int result, ref string errorText)
		{
			try
			{
				if (this.tarBz2GzStream != null)
				{
					this.tarBz2GzStream.Dispose();
				}
				this.tarBz2GzStream = null;

				if (this.tarFile != null)
				{
					this.tarFile.Dispose();
				}
				this.tarFile = null;

				if (this.tarStorage != null && this.tarStorage.OwnsArchive)
				{
					this.tarStorage.Archive.Dispose();
				}
				this.tarStorage = null;

				if (this.zipFile != null)
				{
					this.zipFile.Dispose();
				}
				this.zipFile = null;
				this.zipIter = null;
			}
			catch (Exception) { }

			result = Globals.intSuccess;

			return 777;
		}	
	}
}
