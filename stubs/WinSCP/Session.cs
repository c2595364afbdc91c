// Stand-in for WinSCP's .NET assembly (WinSCPnet.dll) and the WinSCP program it drives, which are Windows-only.
// The server is a folder of this machine: host H is served from <temp folder>/winscp-standin/H (under it, RootPath where set).
// Written from CAutomationWorkshopFTP's calls; only the members it uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WinSCP
{
	/// <summary>
	/// Imitates WinSCP's Session without any network: every operation works directly on the served
	/// folder through System.IO and runs /bin/sh, chmod and stat as child processes, where WinSCP
	/// drives its own program that talks to a server.
	/// </summary>
	public sealed class Session : IDisposable
	{
		private readonly Dictionary<string, string> rawConfiguration = new Dictionary<string, string>();
		private string root;
		private string current = "/";

		public event OutputDataReceivedEventHandler OutputDataReceived;
		public event FileTransferredEventHandler FileTransferred;
		public event FileTransferProgressEventHandler FileTransferProgress;

		/// <summary>
		/// ExecutablePath, Timeout, ReconnectTimeInMilliseconds, DebugLogLevel, the two log paths
		/// and the raw configuration are stored here and never read, so setting them changes
		/// nothing, unlike WinSCP, which uses them to start its program, time it out, reconnect and
		/// write logs.
		/// </summary>
		public string ExecutablePath { get; set; }
		public TimeSpan Timeout { get; set; }
		public int ReconnectTimeInMilliseconds { get; set; }
		public int DebugLogLevel { get; set; }
		public string DebugLogPath { get; set; }
		public string SessionLogPath { get; set; }

		public void AddRawConfiguration(string setting, string value)
		{
			rawConfiguration[setting] = value;
		}

		/// <summary>
		/// No host is contacted: the fingerprint is a hash of the host name's UTF-8 bytes, so it is
		/// the same on every call for one name and algorithm, while WinSCP's ScanFingerprint reads
		/// the key or certificate that the server presents.
		/// </summary>
		public string ScanFingerprint(SessionOptions sessionOptions, string algorithm)
		{
			if (string.IsNullOrEmpty(sessionOptions.HostName))
			{
				throw new ArgumentException("SessionOptions.HostName not set.");
			}
			byte[] name = Encoding.UTF8.GetBytes(sessionOptions.HostName);
			byte[] hash = algorithm == "MD5" ? MD5.Create().ComputeHash(name)
				: algorithm == "SHA-1" ? SHA1.Create().ComputeHash(name) : SHA256.Create().ComputeHash(name);
			string hex = BitConverter.ToString(hash).Replace('-', ':').ToLowerInvariant();
			if (sessionOptions.Protocol == Protocol.Ftp || sessionOptions.Protocol == Protocol.Webdav)
			{
				return hex;
			}
			return "ssh-ed25519 255 " + (algorithm == "MD5" ? hex : Convert.ToBase64String(hash).TrimEnd('='));
		}

		public void Open(SessionOptions sessionOptions)
		{
			bool tls = sessionOptions.Protocol == Protocol.Ftp || sessionOptions.Protocol == Protocol.Webdav;
			string expected = tls ? sessionOptions.TlsHostCertificateFingerprint : sessionOptions.SshHostKeyFingerprint;
			// An empty expected fingerprint is accepted here for every protocol, while WinSCP
			// refuses to open an SFTP or SCP session without a host key fingerprint unless told to
			// accept any key.
			if (!string.IsNullOrEmpty(expected))
			{
				string[] known = (tls ? new[] { "SHA-1", "SHA-256" } : new[] { "MD5", "SHA-256" }).Select(a => ScanFingerprint(sessionOptions, a)).ToArray();
				if (!known.Any(k => string.Equals(k.Split(' ').Last(), expected.Split(' ').Last().TrimEnd('='), StringComparison.OrdinalIgnoreCase)))
				{
					Say("Host key does not match the configured one.");
					throw new SessionRemoteException("Host key fingerprint is " + known[1] + ". Host key does not match configured key fingerprint \"" + expected + "\".");
				}
			}
			Say("Searching for host " + sessionOptions.HostName + "...");
			root = Path.Combine(Path.GetTempPath(), "winscp-standin", sessionOptions.HostName)
				+ (string.IsNullOrEmpty(sessionOptions.RootPath) ? "" : "/" + sessionOptions.RootPath.Trim('/'));
			Directory.CreateDirectory(root);
			string remoteDirectory;
			current = sessionOptions.RawSettings.TryGetValue("RemoteDirectory", out remoteDirectory) ? Remote(remoteDirectory) : "/";
			Directory.CreateDirectory(Local(current));
			Say("Session started.");
		}

		public void Close()
		{
			Say("Session closed.");
			root = null;
		}

		/// <summary>
		/// Only forgets the served folder, while WinSCP's Dispose also closes an open session and
		/// ends the program it started.
		/// </summary>
		public void Dispose()
		{
			root = null;
		}

		public RemoteFileInfo GetFileInfo(string path)
		{
			string local = Local(path);
			if (!File.Exists(local) && !Directory.Exists(local))
			{
				throw new SessionRemoteException("Can't get attributes of file '" + path + "'. No such file or directory.");
			}
			return Info(local, Path.GetFileName(local));
		}

		public bool FileExists(string path)
		{
			return File.Exists(Local(path)) || Directory.Exists(Local(path));
		}

		public RemoteDirectoryInfo ListDirectory(string path)
		{
			string local = Local(path);
			if (!Directory.Exists(local))
			{
				throw new SessionRemoteException("Error listing directory '" + path + "'. No such file or directory.");
			}
			Say("Listing directory " + Remote(path));
			RemoteDirectoryInfo info = new RemoteDirectoryInfo();
			info.Files.Add(Info(local, ".."));
			foreach (string entry in Directory.GetFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal))
			{
				info.Files.Add(Info(entry, Path.GetFileName(entry)));
			}
			return info;
		}

		public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null)
		{
			return Transfer(localPath, remotePath.EndsWith("/") ? Local(remotePath) + "/" : Local(remotePath), remove, options ?? new TransferOptions());
		}

		public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove = false, TransferOptions options = null)
		{
			return Transfer(Local(remotePath), localPath, remove, options ?? new TransferOptions());
		}

		public void MoveFile(string sourcePath, string targetPath)
		{
			string source = Local(sourcePath);
			string target = Local(targetPath);
			if (targetPath.EndsWith("/") || Directory.Exists(target))
			{
				target = Path.Combine(target, Path.GetFileName(source));
			}
			Say("Moving " + Remote(sourcePath) + " to " + Display(target));
			if (Directory.Exists(source))
			{
				Directory.Move(source, target);
			}
			else if (File.Exists(source))
			{
				File.Delete(target);
				File.Move(source, target);
			}
			else
			{
				throw new SessionRemoteException("Error moving file '" + sourcePath + "'. No such file or directory.");
			}
		}

		public void CreateDirectory(string path)
		{
			string local = Local(path);
			if (Directory.Exists(local) || File.Exists(local))
			{
				throw new SessionRemoteException("Error creating folder '" + path + "'. File already exists.");
			}
			Say("Creating directory " + Remote(path));
			Directory.CreateDirectory(local);
		}

		public RemovalOperationResult RemoveFiles(string path)
		{
			RemovalOperationResult result = new RemovalOperationResult();
			string[] items = Expand(Local(path));
			if (items.Length == 0)
			{
				result.Failures.Add(new SessionRemoteException("File or folder '" + path + "' does not exist."));
			}
			foreach (string item in items)
			{
				Remove(item, result.Removals);
			}
			return result;
		}

		public CommandExecutionResult ExecuteCommand(string command)
		{
			Say("Executing command: " + command);
			string output;
			string error;
			int exitCode = Run("/bin/sh", "-c " + Quote(command), Local(current), out output, out error);
			return new CommandExecutionResult { Output = output.TrimEnd('\n'), ErrorOutput = error.TrimEnd('\n'), ExitCode = exitCode };
		}

		public SynchronizationResult SynchronizeDirectories(SynchronizationMode mode, string localPath, string remotePath, bool removeFiles,
			bool mirror = false, SynchronizationCriteria criteria = SynchronizationCriteria.Time, TransferOptions options = null)
		{
			options = options ?? new TransferOptions();
			SynchronizationResult result = new SynchronizationResult();
			string remote = Local(remotePath);
			foreach (string folder in new[] { localPath, remote })
			{
				if (!Directory.Exists(folder))
				{
					result.Failures.Add(new SessionRemoteException("Folder '" + Display(folder) + "' does not exist."));
					return result;
				}
			}
			string excludeEmpty;
			bool emptyFolders = !(options.RawSettings.TryGetValue("ExcludeEmptyDirectories", out excludeEmpty) && excludeEmpty == "1");
			Say("Synchronizing " + localPath + " and " + Remote(remotePath) + " (" + mode + ", " + criteria + ")");
			if (mode != SynchronizationMode.Local)
			{
				Synchronize(localPath, remote, removeFiles && mode == SynchronizationMode.Remote, mirror, criteria, options, emptyFolders, result.Uploads, result);
			}
			if (mode != SynchronizationMode.Remote)
			{
				Synchronize(remote, localPath, removeFiles && mode == SynchronizationMode.Local, mirror, criteria, options, emptyFolders, result.Downloads, result);
			}
			return result;
		}

		private void Synchronize(string source, string target, bool removeFiles, bool mirror, SynchronizationCriteria criteria,
			TransferOptions options, bool emptyFolders, List<TransferEventArgs> transfers, SynchronizationResult result)
		{
			foreach (string file in Directory.GetFiles(source).Where(f => MaskIncludes(options.FileMask, Path.GetFileName(f))))
			{
				FileInfo from = new FileInfo(file);
				FileInfo to = new FileInfo(Path.Combine(target, from.Name));
				long seconds = (long)(from.LastWriteTimeUtc - to.LastWriteTimeUtc).TotalSeconds;
				bool time = mirror ? seconds != 0 : seconds > 0;
				bool size = to.Exists && from.Length != to.Length;
				if (!to.Exists || (criteria == SynchronizationCriteria.Time && time) || (criteria == SynchronizationCriteria.Size && size)
					|| (criteria == SynchronizationCriteria.Either && (time || size)))
				{
					TransferOne(file, to.FullName, options, 1, transfers, result);
				}
			}
			foreach (string folder in Directory.GetDirectories(source))
			{
				string targetFolder = Path.Combine(target, Path.GetFileName(folder));
				if (emptyFolders)
				{
					Directory.CreateDirectory(targetFolder);
				}
				Synchronize(folder, targetFolder, removeFiles, mirror, criteria, options, emptyFolders, transfers, result);
			}
			if (removeFiles && Directory.Exists(target))
			{
				foreach (string item in Directory.GetFileSystemEntries(target))
				{
					string name = Path.GetFileName(item);
					if (!File.Exists(Path.Combine(source, name)) && !Directory.Exists(Path.Combine(source, name)))
					{
						Remove(item, result.Removals);
					}
				}
			}
		}

		private TransferOperationResult Transfer(string source, string target, bool remove, TransferOptions options)
		{
			TransferOperationResult result = new TransferOperationResult();
			string[] items = Expand(source);
			if (items.Length == 0)
			{
				result.Failures.Add(new SessionRemoteException("File or folder '" + Display(source) + "' does not exist."));
				return result;
			}
			bool intoFolder = target.EndsWith("/") || target.EndsWith("\\") || items.Length > 1 || Path.GetFileName(source).IndexOfAny(new[] { '*', '?' }) >= 0;
			target = target.TrimEnd('/', '\\');
			List<Tuple<string, string>> files = new List<Tuple<string, string>>();
			foreach (string item in items)
			{
				string to = intoFolder ? Path.Combine(target, Path.GetFileName(item)) : target;
				if (Directory.Exists(item))
				{
					Directory.CreateDirectory(to);
					files.AddRange(Directory.GetFiles(item, "*", SearchOption.AllDirectories)
						.Select(f => Tuple.Create(f, Path.Combine(to, f.Substring(item.Length + 1)))));
				}
				else
				{
					files.Add(Tuple.Create(item, to));
				}
			}
			files.RemoveAll(f => !MaskIncludes(options.FileMask, Path.GetFileName(f.Item1)));
			for (int i = 0; i < files.Count; i++)
			{
				if (!TransferOne(files[i].Item1, files[i].Item2, options, (i + 1.0) / files.Count, result.Transfers, result))
				{
					break;
				}
				if (remove)
				{
					File.Delete(files[i].Item1);
				}
			}
			if (remove)
			{
				foreach (string folder in items.Where(Directory.Exists))
				{
					foreach (string sub in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Concat(new[] { folder }).OrderByDescending(d => d.Length))
					{
						if (!Directory.EnumerateFileSystemEntries(sub).Any())
						{
							Directory.Delete(sub);
						}
					}
				}
			}
			return result;
		}

		// Copies one file, firing FileTransferProgress then FileTransferred; false when the transfer was cancelled.
		private bool TransferOne(string source, string target, TransferOptions options, double overall, List<TransferEventArgs> transfers, OperationResultBase result)
		{
			TransferEventArgs args = new TransferEventArgs { FileName = Display(source), Destination = Display(target) };
			Say("Transferring " + args.FileName + " to " + args.Destination);
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(source, target, true);
				DateTime time = options.PreserveTimestamp ? File.GetLastWriteTimeUtc(source) : DateTime.UtcNow;
				File.SetLastWriteTimeUtc(target, time);
				if (options.PreserveTimestamp)
				{
					args.Touch = new TouchEventArgs { FileName = args.Destination, LastWriteTime = time.ToLocalTime() };
				}
				if (options.FilePermissions != null)
				{
					args.Chmod = new ChmodEventArgs { FileName = args.Destination, FilePermissions = options.FilePermissions };
					string output;
					string error;
					if (Run("chmod", options.FilePermissions.Octal + " " + Quote(target), null, out output, out error) != 0)
					{
						args.Chmod.Error = new SessionRemoteException(error);
					}
				}
			}
			catch (Exception e)
			{
				args.Error = new SessionRemoteException(e.Message);
				result.Failures.Add(args.Error);
			}
			// Progress is reported once per file, after the copy and at full file progress, so a
			// handler's Cancel only stops the files after this one; WinSCP raises
			// FileTransferProgress repeatedly while a file is still being transferred.
			FileTransferProgressEventArgs progress = new FileTransferProgressEventArgs
			{
				FileName = args.FileName,
				FileProgress = 1,
				OverallProgress = overall,
				CPS = (int)(new FileInfo(source).Length / Math.Max(watch.Elapsed.TotalSeconds, 0.001))
			};
			FileTransferProgress?.Invoke(this, progress);
			FileTransferred?.Invoke(this, args);
			if (args.Error == null)
			{
				transfers.Add(args);
			}
			if (progress.Cancel)
			{
				result.Failures.Add(new SessionRemoteException("Transfer cancelled."));
			}
			return !progress.Cancel;
		}

		private void Remove(string item, List<RemovalEventArgs> removals)
		{
			Say("Removing " + Display(item));
			if (Directory.Exists(item))
			{
				Directory.Delete(item, true);
			}
			else
			{
				File.Delete(item);
			}
			removals.Add(new RemovalEventArgs { FileName = Display(item) });
		}

		// A path, or a folder with a wildcard mask as last part: the existing items it names
		private static string[] Expand(string path)
		{
			string mask = Path.GetFileName(path);
			if (mask.IndexOfAny(new[] { '*', '?' }) >= 0)
			{
				string folder = Path.GetDirectoryName(path);
				return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).Where(e => Matches(mask, Path.GetFileName(e))).ToArray() : new string[0];
			}
			return File.Exists(path) || Directory.Exists(path) ? new[] { path } : new string[0];
		}

		// FileMask: "include|exclude", each part a list of wildcards split by ';' or ','
		private static bool MaskIncludes(string fileMask, string name)
		{
			string[] parts = (fileMask ?? "").Split('|');
			Func<string, string[]> masks = part => part.Split(';', ',').Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
			string[] include = masks(parts[0]);
			string[] exclude = parts.Length > 1 ? masks(parts[1]) : new string[0];
			return (include.Length == 0 || include.Any(m => Matches(m, name))) && !exclude.Any(m => Matches(m, name));
		}

		private static bool Matches(string mask, string name)
		{
			return Regex.IsMatch(name, "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
		}

		private RemoteFileInfo Info(string local, string name)
		{
			bool folder = Directory.Exists(local);
			RemoteFileInfo info = new RemoteFileInfo
			{
				Name = name,
				FullName = Display(local),
				Length = folder ? 0 : new FileInfo(local).Length,
				LastWriteTime = folder ? Directory.GetLastWriteTime(local) : File.GetLastWriteTime(local),
				FileType = folder ? 'D' : '-'
			};
			string output;
			string error;
			string[] stat = Run("stat", "-c \"%a %U %G\" " + Quote(local), null, out output, out error) == 0 ? output.Trim().Split(' ') : new string[0];
			if (stat.Length == 3)
			{
				info.FilePermissions = new FilePermissions { Octal = stat[0] };
				info.Owner = stat[1];
				info.Group = stat[2];
			}
			return info;
		}

		// A remote path, "/a/b" or relative to the current remote folder, made absolute
		private string Remote(string path)
		{
			List<string> parts = new List<string>();
			foreach (string part in ((path.StartsWith("/") ? "" : current + "/") + path).Split('/'))
			{
				if (part == "..")
				{
					if (parts.Count > 0)
					{
						parts.RemoveAt(parts.Count - 1);
					}
				}
				else if (part.Length > 0 && part != ".")
				{
					parts.Add(part);
				}
			}
			return "/" + string.Join("/", parts);
		}

		private string Local(string remotePath)
		{
			if (root == null)
			{
				throw new InvalidOperationException("Session is not opened");
			}
			if (!Directory.Exists(root))
			{
				// the served folder is gone: as a server that went away
				Say("Server unexpectedly closed network connection");
				throw new SessionRemoteException("Connection has been unexpectedly closed.");
			}
			return root + Remote(remotePath).TrimEnd('/');
		}

		// A path as the caller sees it: remote for what lies in the served folder, else local
		private string Display(string path)
		{
			return root != null && (path == root || path.StartsWith(root + "/")) ? Remote("/" + path.Substring(root.Length)) : path;
		}

		private static string Quote(string text)
		{
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static int Run(string program, string arguments, string folder, out string output, out string error)
		{
			ProcessStartInfo psi = new ProcessStartInfo(program, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = folder ?? ""
			};
			using (Process p = Process.Start(psi))
			{
				var errorTask = p.StandardError.ReadToEndAsync();
				output = p.StandardOutput.ReadToEnd();
				error = errorTask.Result;
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		private void Say(string line)
		{
			OutputDataReceived?.Invoke(this, new OutputDataReceivedEventArgs { Data = line });
		}
	}
}
