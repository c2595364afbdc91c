/*
 * Runs CAutomationWorkshopFTP against the folder that WinSCP's Session serves for a host name
 * unique to each test, with a local tree holding up/a.txt, up/b.log and up/inner/c.txt. The
 * constructor gives the class three native function pointers whose delegates record output lines,
 * progress file names and per-file results, and the tests then search these lists. Each operation
 * reports through the result and errorText fields, and Dispose closes the connection and deletes
 * both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AutomationWorkshopServiceNet;
using Xunit;

namespace AutomationWorkshop.Tests
{
	public class FtpTests : IDisposable
	{
		/// <summary>
		/// Protocol numbers as ConnectFtpAndCloud takes them.
		/// </summary>
		private const int Sftp = 0, FtpPlain = 2, S3 = 7;
		private readonly string host = "host-" + Guid.NewGuid().ToString("N");
		private readonly string local = Path.Combine(Path.GetTempPath(), "aw-ftp-" + Guid.NewGuid().ToString("N"));
		private readonly string served;
		private readonly CAutomationWorkshopFTP ftp = new CAutomationWorkshopFTP();
		private readonly List<string> output = new List<string>();
		private readonly List<string> files = new List<string>();
		private readonly List<string> progress = new List<string>();
		/// <summary>
		/// The delegates are kept in fields because a pointer from
		/// Marshal.GetFunctionPointerForDelegate stays valid only while its delegate is alive; if
		/// the delegate were collected, the class would call into freed code.
		/// </summary>
		private readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_OutputData outputCallback;
		private readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_Progress progressCallback;
		private readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_File fileCallback;
		private int result;
		private string errorText = "";

		public FtpTests()
		{
			served = Path.Combine(Path.GetTempPath(), "winscp-standin", host);
			Directory.CreateDirectory(Path.Combine(local, "up", "inner"));
			File.WriteAllText(Path.Combine(local, "up", "a.txt"), "a");
			File.WriteAllText(Path.Combine(local, "up", "b.log"), "b");
			File.WriteAllText(Path.Combine(local, "up", "inner", "c.txt"), "c");
			// as the host program: callbacks as function pointers with a non-zero pThis
			outputCallback = (state, data, more) => output.Add(data + more);
			progressCallback = (state, name, fileProgress, overall, cps, more) => { progress.Add(name); return 0; };
			fileCallback = (state, success, type, name, error, destination, more) => files.Add(success + " " + type + " " + name + " " + destination + " " + more);
			ftp.SetCallbackOutputData(Marshal.GetFunctionPointerForDelegate(outputCallback), (IntPtr)1);
			ftp.SetCallbackProgress(Marshal.GetFunctionPointerForDelegate(progressCallback), (IntPtr)1);
			ftp.SetCallbackFile(Marshal.GetFunctionPointerForDelegate(fileCallback), (IntPtr)1);
		}

		public void Dispose()
		{
			ftp.CloseConnection(ref result, ref errorText, true);
			Directory.Delete(local, true);
			if (Directory.Exists(served))
			{
				Directory.Delete(served, true);
			}
		}

		private void Connect(int protocol = Sftp, string hostname = null, string fingerprint = "", int validation = 0)
		{
			// Every connect uses port 22 and the same user and password; only the fingerprint test
			// passes a validation other than 0.
			ftp.ConnectFtpAndCloud(ref result, ref errorText, hostname ?? host, "user", "password", 22, "", protocol, fingerprint, "", 15000, "", true, false, validation, true);
		}

		private void Ok()
		{
			Assert.True(result == 1, errorText);
		}

		private string Served(string path)
		{
			return Path.Combine(served, path);
		}

		[Fact]
		public void ConnectChecksTheHostFingerprint()
		{
			// With validation 2 a wrong fingerprint must fail with "does not match" in errorText.
			// The second attempt reuses the ed25519 key that the output callback reported, and
			// that connect must succeed.
			Connect(validation: 2, fingerprint: "ssh-ed25519 255 AAAAwrongAAAA");
			Assert.Equal(0, result);
			Assert.Contains("does not match", errorText);

			string scanned = output.First(o => o.StartsWith("ssh-ed25519")).Split(' ')[2].Substring(0, 44);
			Connect(validation: 2, fingerprint: "ssh-ed25519 255 " + scanned);
			Ok();
		}

		[Fact]
		public void UploadTakesFilesFoldersMasksAndPermissions()
		{
			Connect();
			Ok();
			// A target ending in '/' receives the up folder itself, so files land under /dir/up. A
			// file record reads success, type, local name, remote destination and, last, 640 from
			// the "0640" requested. Octal 640 is rw- for the owner, r-- for the group and nothing
			// for others, hence "-rw-r-----", and the size is 1 byte for "a".
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up"), "/dir/", false, false, 0, 2, true, true, true, "0640");
			Ok();
			Assert.Equal("c", File.ReadAllText(Served("dir/up/inner/c.txt")));
			Assert.Contains("1 1 " + Path.Combine(local, "up", "a.txt") + " /dir/up/a.txt 640", files);
			Assert.Contains(Path.Combine(local, "up", "inner", "c.txt"), progress);
			string permissions = "", octal = "", owner = "", group = "", date = "";
			long size = 0;
			ftp.RemoteFileInfo(ref result, ref errorText, "/dir/up/a.txt", ref date, ref size, ref permissions, ref octal, ref owner, ref group);
			Ok();
			Assert.Equal("-rw-r-----", permissions);
			Assert.Equal(1, size);

			// without overwrite an existing remote file stays
			File.WriteAllText(Path.Combine(local, "up", "a.txt"), "changed");
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up", "a.txt"), "/dir/up/", false, false, 0, 2, false, true, false, "");
			Ok();
			Assert.Equal("a", File.ReadAllText(Served("dir/up/a.txt")));

			// The *.txt mask leaves b.log behind. Unlike the other uploads, this call also takes
			// a.txt out of the local folder afterwards.
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up", "*.txt"), "/masked/", true, false, 0, 2, true, false, false, "");
			Ok();
			Assert.True(File.Exists(Served("masked/a.txt")));
			Assert.False(File.Exists(Served("masked/b.log")));
			Assert.False(File.Exists(Path.Combine(local, "up", "a.txt")));

			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "missing.txt"), "/x/", false, false, 0, 2, true, false, false, "");
			Assert.Equal(0, result);
		}

		[Fact]
		public void ExcludeMasksLeaveFilesOut()
		{
			Connect();
			// The part before '|' is empty, so every name is included, and the part after it
			// leaves out *.log.
			ftp.SetExcludeMasks("|*.log");
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up"), "/", false, false, 0, 2, true, false, false, "");
			Ok();
			Assert.True(File.Exists(Served("up/a.txt")));
			Assert.False(File.Exists(Served("up/b.log")));
		}

		[Fact]
		public void RemoteFolderJobs()
		{
			Connect();
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up"), "/", false, false, 0, 2, true, true, false, "");
			ftp.CreateRemoteDirectory(ref result, ref errorText, "/new");
			Ok();
			// Creating a folder that already exists is an error.
			ftp.CreateRemoteDirectory(ref result, ref errorText, "/new");
			Assert.Equal(0, result);

			// a destination without a folder stays in the file's folder
			ftp.MoveOrRenameFile(ref result, ref errorText, "/up/a.txt", "renamed.txt");
			Ok();
			Assert.True(File.Exists(Served("up/renamed.txt")));

			string names = "", owners = "", groups = "", sizes = "", types = "", permissions = "", octal = "", dates = "";
			// Names and types come back joined by NUL characters in ordinal order, one type
			// character per name, with D marking the folder.
			ftp.RemoteListDir(ref result, ref errorText, "/up", ref names, ref owners, ref groups, ref sizes, ref types, ref permissions, ref octal, ref dates);
			Ok();
			Assert.Equal("b.log\0inner\0renamed.txt", names);
			Assert.Equal("-\0D\0-", types);

			string std = "", err = "";
			long exitCode = 0;
			// The command runs in the remote current folder, so cd up reaches /up. Trailing
			// newlines are cut from both outputs, and the shell's exit status 3 comes back as
			// exitCode.
			ftp.RemoteCommand(ref result, ref errorText, "cd up; ls; echo oops >&2; exit 3;", ref std, ref err, ref exitCode);
			Ok();
			Assert.Equal("b.log\ninner\nrenamed.txt", std);
			Assert.Equal("oops", err);
			Assert.Equal(3, exitCode);

			// without overwrite an existing local file stays
			ftp.DownloadFiles(ref result, ref errorText, Path.Combine(local, "up", "b.log"), "/up/renamed.txt", false, false, 0, 2, false, true);
			Ok();
			Assert.Equal("b", File.ReadAllText(Path.Combine(local, "up", "b.log")));

			ftp.RemoveRemoteFile(ref result, ref errorText, "/up/*.log");
			Ok();
			Assert.False(File.Exists(Served("up/b.log")));

			string down = Path.Combine(local, "down") + Path.DirectorySeparatorChar;
			// The local target ends in a separator, so up arrives as down/up; this call also
			// removes /up from the server, as the last assert shows.
			ftp.DownloadFiles(ref result, ref errorText, down, "/up", true, false, 0, 2, true, true);
			Ok();
			Assert.Equal("c", File.ReadAllText(Path.Combine(down, "up", "inner", "c.txt")));
			Assert.False(Directory.Exists(Served("up")));
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		[InlineData(2)]
		[InlineData(3)]
		public void SyncToRemoteByEachCriteria(int criteria)
		{
			Connect();
			Directory.CreateDirectory(Served("sync"));
			File.WriteAllText(Served("sync/a.txt"), "old a");
			// The remote a.txt is an hour older than the local one and five bytes long against
			// one. Criteria 0 still keeps it, while 1, 2 and 3 replace it. gone.txt exists only on
			// the remote side and must be deleted, and the empty local folder must appear
			// remotely.
			File.SetLastWriteTimeUtc(Served("sync/a.txt"), DateTime.UtcNow.AddHours(-1));
			File.WriteAllText(Served("sync/gone.txt"), "only remote");
			Directory.CreateDirectory(Path.Combine(local, "up", "empty"));

			ftp.SyncDirs(ref result, ref errorText, Path.Combine(local, "up"), "/sync", true, false, false, 0, 2, true, false, "", 0, criteria);
			Ok();
			Assert.Equal(criteria == 0 ? "old a" : "a", File.ReadAllText(Served("sync/a.txt")));
			Assert.Equal("c", File.ReadAllText(Served("sync/inner/c.txt")));
			Assert.False(File.Exists(Served("sync/gone.txt")));
			Assert.True(Directory.Exists(Served("sync/empty")));
		}

		[Fact]
		public void SyncLocalAndBothWays()
		{
			// This is set before Connect so that the session it opens carries the option; with
			// SyncEmptyDirectories off, the empty remote folder is not copied down.
			ftp.SetAdditionalConnectionOptions("SyncEmptyDirectories", "off");
			Connect();
			Directory.CreateDirectory(Served("sync/emptyremote"));
			File.WriteAllText(Served("sync/r.txt"), "remote");
			// Mode 1 only downloads: r.txt arrives locally and a.txt is not sent. Mode 2 then
			// uploads a.txt, and its file record ends in U. The last call, with mode 0 and the
			// flag before the empty string set, must fail.
			ftp.SyncDirs(ref result, ref errorText, Path.Combine(local, "up"), "/sync", false, false, false, 0, 2, true, false, "", 1, 1);
			Ok();
			Assert.Equal("remote", File.ReadAllText(Path.Combine(local, "up", "r.txt")));
			Assert.False(File.Exists(Served("sync/a.txt")));
			Assert.False(Directory.Exists(Path.Combine(local, "up", "emptyremote")));

			ftp.SyncDirs(ref result, ref errorText, Path.Combine(local, "up"), "/sync", false, false, false, 0, 2, true, false, "", 2, 1);
			Ok();
			Assert.True(File.Exists(Served("sync/a.txt")));
			Assert.Contains(files, f => f.EndsWith(" U"));

			ftp.SyncDirs(ref result, ref errorText, Path.Combine(local, "up"), "/sync", false, false, false, 0, 2, true, true, "", 0, 1);
			Assert.Equal(0, result);
		}

		[Fact]
		public void S3PathsAreFixedIntoTheBucket()
		{
			// The host name carries the bucket. Both a path without the bucket and one that
			// already starts with /bucket must land in the served bucket folder.
			Connect(S3, host + "/bucket");
			Ok();
			File.WriteAllText(Path.Combine(local, "new.txt"), "n");
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "new.txt"), "/new.txt", false, false, 0, 2, true, false, false, "");
			Ok();
			ftp.UploadFiles(ref result, ref errorText, Path.Combine(local, "up", "a.txt"), "/bucket/a.txt", false, false, 0, 2, true, false, false, "");
			Ok();
			Assert.True(File.Exists(Served("bucket/new.txt")));
			Assert.True(File.Exists(Served("bucket/a.txt")));
		}

		[Fact]
		public void PlainFtpConnectsAndNoticesADroppedConnection()
		{
			Connect(FtpPlain);
			Ok();
			Assert.Equal(0, ftp.IsConnectionDropped());
			// Deleting the served folder behaves like a server that went away: the next listing
			// fails and IsConnectionDropped turns from 0 to 1. After CloseConnection, any further
			// call reports that the connection is closed or not found.
			Directory.Delete(served, true);
			string names = "", owners = "", groups = "", sizes = "", types = "", permissions = "", octal = "", dates = "";
			ftp.RemoteListDir(ref result, ref errorText, "/", ref names, ref owners, ref groups, ref sizes, ref types, ref permissions, ref octal, ref dates);
			Assert.Equal(0, result);
			Assert.Equal(1, ftp.IsConnectionDropped());

			ftp.CloseConnection(ref result, ref errorText, true);
			ftp.CreateRemoteDirectory(ref result, ref errorText, "/x");
			Assert.Equal("Connection is closed or not found.", errorText);
		}
	}
}
