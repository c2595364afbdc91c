// Stand-in for WinSCP's .NET assembly (WinSCPnet.dll): the results and event arguments CAutomationWorkshopFTP reads.
using System;
using System.Collections.Generic;

namespace WinSCP
{
	public delegate void OutputDataReceivedEventHandler(object sender, OutputDataReceivedEventArgs e);
	public delegate void FileTransferredEventHandler(object sender, TransferEventArgs e);
	public delegate void FileTransferProgressEventHandler(object sender, FileTransferProgressEventArgs e);

	public class SessionRemoteException : Exception
	{
		public SessionRemoteException(string message) : base(message)
		{
		}
	}

	public sealed class OutputDataReceivedEventArgs : EventArgs
	{
		public string Data { get; internal set; }
	}

	public sealed class FileTransferProgressEventArgs : EventArgs
	{
		public string FileName { get; internal set; }
		public double FileProgress { get; internal set; }
		public double OverallProgress { get; internal set; }
		public int CPS { get; internal set; }
		public bool Cancel { get; set; }
	}

	public sealed class ChmodEventArgs : EventArgs
	{
		public string FileName { get; internal set; }
		public FilePermissions FilePermissions { get; internal set; }
		public SessionRemoteException Error { get; internal set; }
	}

	public sealed class TouchEventArgs : EventArgs
	{
		public string FileName { get; internal set; }
		public DateTime LastWriteTime { get; internal set; }
		public SessionRemoteException Error { get; internal set; }
	}

	public sealed class TransferEventArgs : EventArgs
	{
		public string FileName { get; internal set; }
		public string Destination { get; internal set; }
		public SessionRemoteException Error { get; internal set; }
		public ChmodEventArgs Chmod { get; internal set; }
		public TouchEventArgs Touch { get; internal set; }
	}

	public sealed class RemovalEventArgs : EventArgs
	{
		public string FileName { get; internal set; }
		public SessionRemoteException Error { get; internal set; }
	}

	public class OperationResultBase
	{
		public List<SessionRemoteException> Failures { get; } = new List<SessionRemoteException>();
		public bool IsSuccess { get { return Failures.Count == 0; } }
	}

	public sealed class TransferOperationResult : OperationResultBase
	{
		/// <summary>
		/// Transfers is a plain List here that any code can add to; in WinSCP's assembly it is a
		/// read-only collection filled by the session.
		/// </summary>
		public List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();
	}

	public sealed class RemovalOperationResult : OperationResultBase
	{
		public List<RemovalEventArgs> Removals { get; } = new List<RemovalEventArgs>();
	}

	public sealed class SynchronizationResult : OperationResultBase
	{
		public List<TransferEventArgs> Uploads { get; } = new List<TransferEventArgs>();
		public List<TransferEventArgs> Downloads { get; } = new List<TransferEventArgs>();
		public List<RemovalEventArgs> Removals { get; } = new List<RemovalEventArgs>();
	}

	public sealed class CommandExecutionResult
	{
		public string Output { get; internal set; }
		public string ErrorOutput { get; internal set; }
		public int ExitCode { get; internal set; }
	}

	public sealed class RemoteFileInfo
	{
		public string Name { get; internal set; }
		public string FullName { get; internal set; }
		public long Length { get; internal set; }
		public DateTime LastWriteTime { get; internal set; }
		public char FileType { get; internal set; }
		public bool IsDirectory { get { return FileType == 'D'; } }
		public bool IsThisDirectory { get { return Name == "."; } }
		public bool IsParentDirectory { get { return Name == ".."; } }
		public string Owner { get; internal set; }
		public string Group { get; internal set; }
		public FilePermissions FilePermissions { get; internal set; }
	}

	public sealed class RemoteDirectoryInfo
	{
		public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
	}
}
