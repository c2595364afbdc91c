/*
 * Drives CAutomationWorkshopCompression through zip, tar, tar.gz, tar.bz2, gzip and bzip2 round
 * trips in a fresh temporary folder for each test, whose src tree holds one.txt and sub/two.txt
 * and whose out folder receives extractions. The helpers wrap the ref-argument calls, share the
 * result and errorText fields and assert a result of 1 with errorText as the failure message. The
 * tar, gzip and bzip2 tools then check that the archives can be read elsewhere, and GNU tar also
 * writes one archive that the class must read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AutomationWorkshopServiceNet;
using Xunit;

namespace AutomationWorkshop.Tests
{
	public class CompressionTests : IDisposable
	{
		/// <summary>
		/// Archive type numbers as Compress, Uncompress and GetInfo take them.
		/// </summary>
		private const int Zip = 1, Tar = 2, TarGz = 3, TarBz2 = 4, Gz = 5, Bz2 = 6;
		/// <summary>
		/// xUnit builds a new instance for each test and calls Dispose after it, so every test has
		/// its own GUID-named folder and leaves nothing behind.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "aw-compression-" + Guid.NewGuid().ToString("N"));
		private readonly string one, two;
		private int result;
		private string errorText = "";

		public CompressionTests()
		{
			Directory.CreateDirectory(Path.Combine(folder, "src", "sub"));
			Directory.CreateDirectory(Path.Combine(folder, "out"));
			one = Path.Combine(folder, "src", "one.txt");
			two = Path.Combine(folder, "src", "sub", "two.txt");
			File.WriteAllText(one, "first file");
			File.WriteAllText(two, "second file");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private string Out(string name)
		{
			return Path.Combine(folder, "out", name);
		}

		/// <summary>
		/// Files and paths are '|'-separated lists matched by position, so files "one|two" with
		/// paths "|sub" store one at the archive's root and two under sub; ZipSplitsIntoVolumes
		/// calls Compress directly because it needs other values for the fixed arguments.
		/// </summary>
		private int Compress(IAutomationWorkshopCompression c, string files, string paths, string archive, int type, int encryption = 3, string password = "", string folders = "")
		{
			int returned = c.Compress(ref result, ref errorText, files, paths, folders, "", "|", archive, type, 1, encryption, password, true, false, false, 0, Path.GetTempPath());
			Assert.True(result == 1, errorText);
			return returned;
		}

		// Uncompress, then GetCurrentFilename / UncompressOne until none is left, then UncompressFree; gives name -> skipped
		private Dictionary<string, bool> Uncompress(string archive, int type, string password = "", bool replace = true, bool folders = true)
		{
			var c = new CAutomationWorkshopCompression();
			var done = new Dictionary<string, bool>();
			// The returned number is how many entries are left, and each UncompressOne returns the
			// new count, so the loop stops at 0 and an empty archive never enters it.
			// GetCurrentFilename runs first, so the name recorded is the entry that the next
			// UncompressOne handles.
			int left = c.Uncompress(ref result, ref errorText, "", Path.Combine(folder, "out") + Path.DirectorySeparatorChar, "|", archive, type, password, replace, folders, Path.GetTempPath());
			Assert.True(result == 1, errorText);
			while (left > 0)
			{
				string name = "";
				bool isFolder = false;
				bool skipped = false;
				c.GetCurrentFilename(ref result, ref errorText, ref name, ref isFolder);
				left = c.UncompressOne(ref result, ref errorText, ref skipped, ref isFolder);
				Assert.True(result == 1, errorText);
				done[name] = skipped;
			}
			c.UncompressFree(ref result, ref errorText);
			return done;
		}

		private string Info(string archive, int type, out long count)
		{
			string list = "";
			long compressed = 0, uncompressed = 0;
			count = 0;
			// The list joins entry names with '|' and writes folder separators as backslashes,
			// whatever the archive type, as the asserts below expect.
			new CAutomationWorkshopCompression().GetInfo(ref result, ref errorText, archive, ref list, ref count, ref compressed, ref uncompressed, type);
			Assert.True(result == 1, errorText);
			return list;
		}

		private static string Run(string program, string arguments)
		{
			var psi = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
				return output;
			}
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		[InlineData(2)]
		[InlineData(3)]
		public void ZipRoundTripsWithEachEncryption(int encryption)
		{
			string archive = Path.Combine(folder, "a.zip");
			var c = new CAutomationWorkshopCompression();
			// Compress returns 2 when it makes a new archive, here and in the tar test, and 1 when
			// it adds to an existing one, as ZipUpdateModeAddsToAnExistingArchive shows; the same
			// password goes with each encryption value.
			Assert.Equal(2, Compress(c, one + "|" + two, "|sub", archive, Zip, encryption, "secret"));
			long count;
			Assert.Equal("one.txt|sub\\two.txt", Info(archive, Zip, out count));
			Assert.Equal(2, count);

			Uncompress(archive, Zip, "secret");
			Assert.Equal("first file", File.ReadAllText(Out("one.txt")));
			Assert.Equal("second file", File.ReadAllText(Path.Combine(folder, "out", "sub", "two.txt")));
		}

		[Fact]
		public void ZipUpdateModeAddsToAnExistingArchive()
		{
			string archive = Path.Combine(folder, "a.zip");
			var c = new CAutomationWorkshopCompression();
			Assert.Equal(2, Compress(c, one, "", archive, Zip));
			// The same instance adds two.txt under sub to the archive made above, so the one.txt
			// entry added first must still be there.
			Assert.Equal(1, Compress(c, two, "sub", archive, Zip));
			// a path in the archive that is not the file's own folder: updated in place
			Assert.Equal(1, Compress(c, one, "docs", archive, Zip));
			Assert.Equal(1, Compress(c, one, "docs", archive, Zip));
			long count;
			Assert.Equal("one.txt|sub\\two.txt|docs\\one.txt", Info(archive, Zip, out count));
		}

		[Fact]
		public void ZipWrongPasswordIsAnError()
		{
			string archive = Path.Combine(folder, "a.zip");
			Compress(new CAutomationWorkshopCompression(), one, "", archive, Zip, 0, "secret");
			var c = new CAutomationWorkshopCompression();
			// The result of Uncompress is not checked here; the wrong password must be reported
			// with result 0 by the first UncompressOne, and UncompressFree still runs afterwards.
			c.Uncompress(ref result, ref errorText, "", Out(""), "|", archive, Zip, "wrong", true, true, Path.GetTempPath());
			bool skipped = false, isFolder = false;
			c.UncompressOne(ref result, ref errorText, ref skipped, ref isFolder);
			Assert.Equal(0, result);
			c.UncompressFree(ref result, ref errorText);
		}

		[Theory]
		[InlineData(Zip, "a.zip")]
		[InlineData(Tar, "a.tar")]
		[InlineData(Gz, "one.txt.gz")]
		[InlineData(Bz2, "one.txt.bz2")]
		public void ExistingFileIsSkippedUnlessReplacing(int type, string name)
		{
			string archive = Path.Combine(folder, name);
			Compress(new CAutomationWorkshopCompression(), one, "", archive, type);
			// A gz or bz2 archive named one.txt.gz or one.txt.bz2 holds one entry named one.txt,
			// so all four types meet this file.
			File.WriteAllText(Out("one.txt"), "already here");

			Assert.True(Uncompress(archive, type, replace: false)["one.txt"]);
			Assert.Equal("already here", File.ReadAllText(Out("one.txt")));
			Assert.False(Uncompress(archive, type, replace: true)["one.txt"]);
			Assert.Equal("first file", File.ReadAllText(Out("one.txt")));
		}

		[Fact]
		public void ZipWithoutFolderStructureFlattensNames()
		{
			string archive = Path.Combine(folder, "a.zip");
			// The folders argument adds an empty emptydir entry. Extracting without folder
			// structure reports that entry as skipped and writes two.txt straight into out, with
			// no sub folder.
			Compress(new CAutomationWorkshopCompression(), two, "sub", archive, Zip, folders: "emptydir");
			var done = Uncompress(archive, Zip, folders: false);
			Assert.True(done["emptydir\\"]);
			Assert.Equal("second file", File.ReadAllText(Out("two.txt")));
			Assert.False(Directory.Exists(Out("sub")));
		}

		[Fact]
		public void ZipSplitsIntoVolumes()
		{
			string big = Path.Combine(folder, "src", "big.bin");
			byte[] data = new byte[300000];
			new Random(1).NextBytes(data);
			File.WriteAllBytes(big, data);
			string archive = Path.Combine(folder, "split.zip");
			// The 300000 random bytes hardly shrink when compressed, so they cannot fit in a
			// single 65536-byte part (300000 / 65536 is about 4.6). split.z01 must therefore
			// appear next to split.zip, and Uncompress is then given split.zip alone.
			new CAutomationWorkshopCompression().Compress(ref result, ref errorText, big, "", "", "", "|", archive, Zip, 3, 3, "", true, false, true, 65536, Path.GetTempPath());
			Assert.True(result == 1, errorText);
			Assert.True(File.Exists(Path.Combine(folder, "split.z01")));

			Uncompress(archive, Zip);
			Assert.Equal(data, File.ReadAllBytes(Out("big.bin")));
		}

		[Theory]
		[InlineData(Tar, "a.tar", "tf")]
		[InlineData(TarGz, "a.tar.gz", "tzf")]
		[InlineData(TarBz2, "a.tar.bz2", "tjf")]
		public void TarRoundTripsAndGnuTarReadsIt(int type, string name, string tarList)
		{
			string archive = Path.Combine(folder, name);
			Assert.Equal(2, Compress(new CAutomationWorkshopCompression(), one + "|" + two, "|sub", archive, type, folders: "emptydir"));
			// GNU tar lists entries with '/' and marks the emptydir folder entry with a trailing
			// '/'. GetInfo gives the same three entries with backslashes, and both the count and
			// the extraction results include the folder.
			Assert.Equal("one.txt\nsub/two.txt\nemptydir/\n", Run("tar", tarList + " " + archive));
			long count;
			Assert.Equal("one.txt|sub\\two.txt|emptydir\\", Info(archive, type, out count));
			Assert.Equal(3, count);

			var done = Uncompress(archive, type);
			Assert.Equal(3, done.Count);
			Assert.Equal("second file", File.ReadAllText(Path.Combine(folder, "out", "sub", "two.txt")));
			Assert.True(Directory.Exists(Out("emptydir")));
		}

		[Fact]
		public void TarKeepsLongNamesBothWays()
		{
			string deep = Path.Combine(folder, "src", new string('d', 70), new string('e', 70));
			string longName = new string('n', 150) + ".txt";
			Directory.CreateDirectory(deep);
			File.WriteAllText(Path.Combine(deep, "deep.txt"), "deep");
			File.WriteAllText(Path.Combine(folder, "src", longName), "long");
			string archive = Path.Combine(folder, "long.tar");
			// The deep file's stored path is 70 + 1 + 70 + 9 = 150 characters and the long name is
			// 154, both over the 100-character name field of a plain tar header. The 154-character
			// name also has no '/' at which it could be split into the ustar prefix, so the writer
			// needs a long-name form that GNU tar understands.
			string inArchive = new string('d', 70) + "/" + new string('e', 70);
			Compress(new CAutomationWorkshopCompression(), Path.Combine(deep, "deep.txt") + "|" + Path.Combine(folder, "src", longName), inArchive + "|", archive, Tar);
			Assert.Equal(inArchive + "/deep.txt\n" + longName + "\n", Run("tar", "tf " + archive));

			// and one GNU tar makes (GNU format, long names) is read here
			string gnu = Path.Combine(folder, "gnu.tar");
			Run("tar", "--format=gnu -cf " + gnu + " -C " + Path.Combine(folder, "src") + " " + longName + " " + inArchive + "/deep.txt");
			Uncompress(gnu, Tar);
			Assert.Equal("long", File.ReadAllText(Out(longName)));
			Assert.Equal("deep", File.ReadAllText(Path.Combine(folder, "out", new string('d', 70), new string('e', 70), "deep.txt")));
		}

		[Theory]
		[InlineData(Gz, "one.txt.gz", "gzip")]
		[InlineData(Bz2, "one.txt.bz2", "bzip2")]
		public void SingleFileRoundTripsAndIsReadByTheTool(int type, string name, string tool)
		{
			string archive = Path.Combine(folder, name);
			Compress(new CAutomationWorkshopCompression(), one, "", archive, type);
			// -dc decompresses to standard output, so the tool's output must be exactly the
			// original text.
			Assert.Equal("first file", Run(tool, "-dc " + archive));
			long count;
			Assert.Equal("one.txt", Info(archive, type, out count));

			Assert.False(Uncompress(archive, type)["one.txt"]);
			Assert.Equal("first file", File.ReadAllText(Out("one.txt")));
		}
	}
}
