// Stand-in for WinSCP's .NET assembly (WinSCPnet.dll), which drives the Windows-only WinSCP program.
// Written from CAutomationWorkshopFTP's calls: the options it sets, kept as plain values.
using System;
using System.Collections.Generic;
using System.Security;

namespace WinSCP
{
	public enum Protocol { Sftp, Scp, Ftp, Webdav, S3 }
	public enum FtpMode { Passive, Active }
	public enum FtpSecure { None, Implicit, Explicit }
	public enum SshHostKeyPolicy { Check, GiveUpSecurityAndAcceptAny, AcceptNew }
	public enum TransferMode { Binary, Ascii, Automatic }
	public enum OverwriteMode { Overwrite, Resume, Append }
	public enum TransferResumeSupportState { Default, On, Off, Smart }
	public enum SynchronizationMode { Local, Remote, Both }
	public enum SynchronizationCriteria { None, Time, Size, Either }

	public sealed class SessionOptions
	{
		internal readonly Dictionary<string, string> RawSettings = new Dictionary<string, string>();

		public Protocol Protocol { get; set; }
		public string HostName { get; set; }
		/// <summary>
		/// A negative port number is stored as it is in this stub, while WinSCP's setter throws
		/// ArgumentException.
		/// </summary>
		public int PortNumber { get; set; }
		public string UserName { get; set; }
		public SecureString SecurePassword { get; set; }
		public SecureString SecurePrivateKeyPassphrase { get; set; }
		public string SshPrivateKeyPath { get; set; }
		public string TlsClientCertificatePath { get; set; }
		/// <summary>
		/// Any string is stored here without checking, whereas WinSCP checks the fingerprint's
		/// format and throws on a malformed one.
		/// </summary>
		public string SshHostKeyFingerprint { get; set; }
		public SshHostKeyPolicy SshHostKeyPolicy { get; set; }
		public string TlsHostCertificateFingerprint { get; set; }
		public bool GiveUpSecurityAndAcceptAnyTlsHostCertificate { get; set; }
		public string RootPath { get; set; }
		public FtpMode FtpMode { get; set; }
		public FtpSecure FtpSecure { get; set; }
		public bool Secure { get; set; }
		/// <summary>
		/// Zero or negative timeouts are accepted in this stub, unlike WinSCP, which throws
		/// ArgumentException unless the timeout is positive.
		/// </summary>
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

		public int TimeoutInMilliseconds
		{
			get { return (int)Timeout.TotalMilliseconds; }
			set { Timeout = TimeSpan.FromMilliseconds(value); }
		}

		public void AddRawSettings(string setting, string value)
		{
			RawSettings[setting] = value;
		}
	}

	public sealed class TransferResumeSupport
	{
		public TransferResumeSupportState State { get; set; }
	}

	public sealed class TransferOptions
	{
		internal readonly Dictionary<string, string> RawSettings = new Dictionary<string, string>();

		public string FileMask { get; set; }
		public OverwriteMode OverwriteMode { get; set; }
		public TransferResumeSupport ResumeSupport { get; set; }
		public bool PreserveTimestamp { get; set; } = true;
		public int SpeedLimit { get; set; }
		public TransferMode TransferMode { get; set; }
		public FilePermissions FilePermissions { get; set; }

		public void AddRawSettings(string setting, string value)
		{
			RawSettings[setting] = value;
		}
	}

	public sealed class FilePermissions
	{
		private int mode;

		public string Octal
		{
			get { return Convert.ToString(mode, 8).PadLeft(3, '0'); }
			set { mode = Convert.ToInt32(value, 8); }
		}

		public string Text
		{
			get
			{
				char[] text = "rwxrwxrwx".ToCharArray();
				for (int i = 0; i < 9; i++)
				{
					if ((mode & (256 >> i)) == 0)
					{
						text[i] = '-';
					}
				}
				return new string(text);
			}
		}
	}
}
