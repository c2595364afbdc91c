/*
 * Exposes through COM a file transfer client for SFTP, SCP, FTP(S), WebDAV and S3-style storage,
 * built on WinSCP sessions and driven by native code through integer codes, ref results and raw
 * function-pointer callbacks. A caller registers callbacks and options, then calls
 * ConnectFtpAndCloud, which splits bucket or root paths out of the host, applies options, reports
 * the server fingerprint and opens cloudSession. Later transfer, move, create and remove calls
 * reuse that session, rewrite paths with FixS3PathNaming and report files through
 * ReportFileTransferred. WinSCP events feed the same callbacks, so output can raise
 * connectionDropped and progress can cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;

namespace AutomationWorkshopServiceNet
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("55CCE7A3-69FE-46F6-9767-082793D59428")]
    [ComVisible(true)]
    public partial class CAutomationWorkshopFTP : IAutomationWorkshopFTP
    {
        /// <summary>
        /// Protocol codes as sent by callers: the int passed to ConnectFtpAndCloud is cast to this
        /// enum, so the member order (SFTP is 0, DigitalOcean is 9) must stay as it is.
        /// </summary>
        private enum Protocol : int
        {
            SFTP,
            SCP,
            FTPPlain,
            FTPSImplicit,
            FTPSExplicit,
            WebDAVPlain,
            WebDAVSSL,
            S3,
            GoogleCloud,
            DigitalOcean
        };

        /// <summary>
        /// Transfer mode codes 0 to 2 from callers; BririlixTransferModeToWinScpMode treats any
        /// other value as Binary.
        /// </summary>
        private enum BririlixTransferMode
        {
            Auto,
            Ascii,
            Binary
        };

        /// <summary>
        /// The ordinal is sent as fileCallbackType to the native file callback, so the member order
        /// is part of that contract.
        /// </summary>
        private enum FileCallbackType
        {
            FileErrorOrSuccess,
            Chmod,
            NoChmod,
            Touch,
            NoTouch,
            VariableAdd
        };

        /// <summary>
        /// serverValidationInt codes. AcceptOnlySignedByCA sets no option, which leaves the
        /// library's default certificate and host key checks in force.
        /// </summary>
        private enum ServerValidation
        {
            AcceptAnyFingerprint,
            AcceptOnlySignedByCA,
            AcceptOnlySpecifiedFingerprint
        };

        /// <summary>
        /// Zeroes every callback pointer, so later events skip native calls until the setters run
        /// again.
        /// </summary>
        public void ClearCallbacks()
        {
            this.callbackOutputData = IntPtr.Zero;
            this.callbackProgress = IntPtr.Zero;
            this.callbackFile = IntPtr.Zero;
            this.pTaskStateForCallback = IntPtr.Zero;
        }

        /// <summary>
        /// Like the other two setters, this one also overwrites the shared pTaskStateForCallback.
        /// </summary>
        public void SetCallbackOutputData(IntPtr callback, IntPtr pThis)
        {
            this.callbackOutputData = callback;
            this.pTaskStateForCallback = pThis;
        }

        public void SetCallbackProgress(IntPtr callback, IntPtr pThis)
        {
            this.callbackProgress = callback;
            this.pTaskStateForCallback = pThis;
        }

        public void SetCallbackFile(IntPtr callback, IntPtr pThis)
        {
            this.callbackFile = callback;
            this.pTaskStateForCallback = pThis;
        }

        /// <summary>
        /// Stores an option for the next connect. One fixed key/value pair is not stored but sets
        /// connectionDropped instead. Stored options only grow here, and repeated keys are kept
        /// side by side.
        /// </summary>
        public void SetAdditionalConnectionOptions(string key, string value)
        {
            if (key == "{FB7E0AAC-7B62-467C-AEA3-462BCB0312A6}")
            {
                if (value == "{A36348FB-87C9-4543-97B1-C13DF863485C}")
                {
                    this.connectionDropped = true;
                    return;
                }
            }
            
            if (this.connectionCustomOptions == null)
                this.connectionCustomOptions = new List<Tuple<string, string>>();
            this.connectionCustomOptions.Add(new Tuple<string, string>(key, value));
        }

        public void SetExcludeMasks(string excludeMasks)
        {
            this.excludeMasks = excludeMasks;
        }

        /// <summary>
        /// Several caller protocols share one WinSCP protocol: the three FTP variants map to Ftp,
        /// both WebDAV variants to Webdav and the three cloud variants to S3. The TLS flavour and
        /// Secure flag are set later in ConnectFtpAndCloud. An unmatched value stays Sftp.
        /// </summary>
        private WinSCP.Protocol BririlixProtocolToWinScpProtocol(Protocol p)
        {
            WinSCP.Protocol protocol = WinSCP.Protocol.Sftp;
            switch (p)
            {
                case Protocol.SFTP:
                    protocol = WinSCP.Protocol.Sftp;
                    break;

                case Protocol.SCP:
                    protocol = WinSCP.Protocol.Scp;
                    break;

                case Protocol.FTPPlain:
                case Protocol.FTPSImplicit:
                case Protocol.FTPSExplicit:
                    protocol = WinSCP.Protocol.Ftp;
                    break;

                case Protocol.WebDAVPlain:
                case Protocol.WebDAVSSL:
                    protocol = WinSCP.Protocol.Webdav;
                    break;

                case Protocol.S3:
                case Protocol.GoogleCloud:
                case Protocol.DigitalOcean:
                    protocol = WinSCP.Protocol.S3;
                    break;
            }
            return protocol;
        }

        private static WinSCP.TransferMode BririlixTransferModeToWinScpMode(int transferMode)
        {
            WinSCP.TransferMode tm = WinSCP.TransferMode.Binary;
            switch ((BririlixTransferMode)transferMode)
            {
                case BririlixTransferMode.Auto:
                    tm = WinSCP.TransferMode.Automatic;
                    break;

                case BririlixTransferMode.Ascii:
                    tm = WinSCP.TransferMode.Ascii;
                    break;

                case BririlixTransferMode.Binary:
                    tm = WinSCP.TransferMode.Binary;
                    break;
            }

            return tm;
        }

        /// <summary>
        /// Probes a path with GetFileInfo; any failure, including having no open session, counts as
        /// not existing. Each call costs one server round trip.
        /// </summary>
        public bool CheckIfS3PathExist(string path)
        {
            bool result = true;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);
                this.cloudSession.GetFileInfo(path);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Prefixes the bucket to paths that are not found. With bucket "b": "./x" and "/b/x" stay
        /// unchanged; a missing "x" or "/x" becomes "/b/x"; a path that exists is left as is.
        /// Without a bucket, every path is returned untouched.
        /// </summary>
        private string FixS3PathNaming(string remotePath)
        {
            if (remotePath.StartsWith("./"))
                return remotePath;

            if (s3BucketName == null)
                return remotePath;

            if (s3BucketName != null)
            {
                if (remotePath.StartsWith("/" + s3BucketName + "/"))
                    return remotePath;

                // Only paths not found as given are rewritten, so absolute paths that already
                // resolve keep working.
                if (CheckIfS3PathExist(remotePath) == false)
                {
                    if (remotePath.StartsWith("/"))
                        return "/" + s3BucketName + remotePath;
                    else
                        return "/" + s3BucketName + "/" + remotePath;
                }
            }
            
            return remotePath;
        }

        /// <summary>
        /// Opens the shared session: resets the flags, derives a root path or bucket from the host,
        /// adds TLS defaults, builds SessionOptions with auth and validation, sets the port and
        /// security per protocol, applies custom options, hooks events, reports the fingerprint and
        /// opens. Any failure sets result to error, and unexpected exceptions also go to the
        /// emergency log.
        /// </summary>
        public int ConnectFtpAndCloud(
            ref int result,
            ref string errorText,
            string hostname,
            string username,
            string password,
            int portNumber,
            string privateKeyPassphrase,
            int protocol,
            string sshHostKeyFingerprint,
            string sshPrivateKeyPath,
            int timeoutInMilliseconds,
            string pathToWinScpExe,
            bool usePassword,
            bool useCertOrKeyAuth,
            int serverValidationInt,
            bool ftpPassiveMode)
        {
            // Reset so flags from an earlier connection do not carry over into this one.
            this.connectionDropped = false;
            this.connectionTimeout = false;

            result = Globals.intSuccess;
            try
            {
                var rootPath = "";
                // A WebDAV host with a path is split: "host/dav/files" gives hostname "host" and
                // RootPath "/dav/files". A host starting with a quote is left whole.
                if (protocol == (int)Protocol.WebDAVPlain || protocol == (int)Protocol.WebDAVSSL)
                {
                    if (hostname.Contains("/") && !hostname.StartsWith("\""))
                    {
                        int pos = hostname.IndexOf("/");
                        rootPath = hostname.Substring(pos);
                        hostname = hostname.Substring(0, pos);
                    }
                }

                // A cloud host with a path is split: "host/b" gives hostname "host",
                // RemoteDirectory "/b" and bucket "b". When RemoteDirectory was already supplied,
                // only the hostname changes and s3BucketName is not set here.
                if (protocol == (int)Protocol.S3 || protocol == (int)Protocol.GoogleCloud || protocol == (int)Protocol.DigitalOcean)
                {
                    if (hostname.Contains("/"))
                    {
                        var bucketname = "";
                        var pos = hostname.IndexOf("/");
                        bucketname = hostname.Substring(pos);
                        hostname = hostname.Substring(0, pos);
                        
                        if (this.connectionCustomOptions == null || this.connectionCustomOptions.Count(x => x.Item1 == "RemoteDirectory") == 0)
                        {
                            SetAdditionalConnectionOptions("RemoteDirectory", bucketname);
                            this.s3BucketName = bucketname.TrimStart('/');
                        }
                    }
                }

                // Default MinTlsVersion and MaxTlsVersion are added only when the caller set
                // neither; setting just one leaves the other unset.
                if (protocol == (int)Protocol.FTPSImplicit || protocol == (int)Protocol.FTPSExplicit || protocol == (int)Protocol.WebDAVSSL)
                {
                    bool minTlsVersionSet = this.connectionCustomOptions != null ? this.connectionCustomOptions.Count(x => x.Item1 == "MinTlsVersion") > 0 : false;
                    bool maxTlsVersionSet = this.connectionCustomOptions != null ? this.connectionCustomOptions.Count(x => x.Item1 == "MaxTlsVersion") > 0 : false;

                    if (!minTlsVersionSet && !maxTlsVersionSet)
                    {
                        SetAdditionalConnectionOptions("MinTlsVersion", "10");
                        SetAdditionalConnectionOptions("MaxTlsVersion", "13");
                    }
                }

                // Bucket in the host name: "b.s3.<rest>" gives bucket "b" and hostname
                // "s3.<rest>". Hosts that already start with "s3." are not split.
                if (protocol == (int)Protocol.S3 && !hostname.StartsWith("s3.") && hostname.Contains(".s3.") && hostname.EndsWith(".amazonaws.com"))
                {
                    var bucketname = "";
                    var pos = hostname.IndexOf(".s3.");
                    bucketname = hostname.Substring(0, pos);
                    hostname = hostname.Substring(pos + 1);
                    
                    if (this.connectionCustomOptions == null || this.connectionCustomOptions.Count(x => x.Item1 == "RemoteDirectory") == 0)
                    {
                        SetAdditionalConnectionOptions("RemoteDirectory", bucketname);
                        this.s3BucketName = bucketname;
                    }
                }

                if (protocol == (int)Protocol.DigitalOcean)
                {
                    // Exactly three dots: "b.r.digitaloceanspaces.com" gives bucket "b" and
                    // hostname "r.digitaloceanspaces.com". Other forms are left unchanged.
                    if (hostname.Where(c => c == '.').Count() == 3 && hostname.EndsWith(".digitaloceanspaces.com"))
                    {
                        var bucketname = "";
                        var pos = hostname.IndexOf(".");
                        bucketname = hostname.Substring(0, pos);
                        hostname = hostname.Substring(pos + 1);

                        if (this.connectionCustomOptions == null || this.connectionCustomOptions.Count(x => x.Item1 == "RemoteDirectory") == 0)
                        {
                            SetAdditionalConnectionOptions("RemoteDirectory", bucketname);
                            this.s3BucketName = bucketname;
                        }
                    }
                }

                if (protocol == (int)Protocol.GoogleCloud)
                {
                    // Same split with exactly three dots: "b.x.googleapis.com" gives bucket "b"
                    // and hostname "x.googleapis.com".
                    if (hostname.Where(c => c == '.').Count() == 3 && hostname.EndsWith(".googleapis.com"))
                    {
                        var bucketname = "";
                        var pos = hostname.IndexOf(".");
                        bucketname = hostname.Substring(0, pos);
                        hostname = hostname.Substring(pos + 1);

                        if (this.connectionCustomOptions == null || this.connectionCustomOptions.Count(x => x.Item1 == "RemoteDirectory") == 0)
                        {
                            SetAdditionalConnectionOptions("RemoteDirectory", bucketname);
                            this.s3BucketName = bucketname;
                        }
                    }
                }

                if (protocol == (int)Protocol.S3 || protocol == (int)Protocol.GoogleCloud || protocol == (int)Protocol.DigitalOcean)
                {
                    // Surrounding quotes are removed only after the splitting steps above.
                    if (hostname.StartsWith("\"") && hostname.EndsWith("\""))
                    {
                        hostname = hostname.Substring(1, hostname.Length - 2);
                    }
                }

                // TimeoutInMilliseconds also sets so.Timeout, which is copied onto the session
                // later.
                WinSCP.SessionOptions so = new WinSCP.SessionOptions
                {
                    Protocol = BririlixProtocolToWinScpProtocol((Protocol)protocol),
                    TimeoutInMilliseconds = timeoutInMilliseconds,
                    UserName = username,
                    HostName = hostname
                };

                if (rootPath.Length > 0)
                    so.RootPath = rootPath;

                // Without usePassword, no password is set at all.
                if (usePassword)
                {
                    so.SecurePassword = new NetworkCredential("", password).SecurePassword;
                }

                // For SCP and SFTP the path argument is the SSH private key, and for FTP and
                // WebDAV the same argument is the TLS client certificate; an empty passphrase
                // becomes null. S3 uses neither.
                if (useCertOrKeyAuth)
                {
                    switch (so.Protocol)
                    {
                        case WinSCP.Protocol.S3:
                            // NOP
                            break;

                        case WinSCP.Protocol.Scp:
                        case WinSCP.Protocol.Sftp:
                            if (privateKeyPassphrase == "")
                                so.SecurePrivateKeyPassphrase = null;
                            else
                                so.SecurePrivateKeyPassphrase = new NetworkCredential("", privateKeyPassphrase).SecurePassword;
                            so.SshPrivateKeyPath = sshPrivateKeyPath;
                            break;

                        case WinSCP.Protocol.Ftp:
                        case WinSCP.Protocol.Webdav:
                            if (privateKeyPassphrase == "")
                                so.SecurePrivateKeyPassphrase = null;
                            else
                                so.SecurePrivateKeyPassphrase = new NetworkCredential("", privateKeyPassphrase).SecurePassword;
                            so.TlsClientCertificatePath = sshPrivateKeyPath;
                            break;
                    }                
                }

                // The same fingerprint argument is the SSH host key for SCP and SFTP and the TLS
                // certificate fingerprint for FTP and WebDAV. AcceptAny turns off the check for
                // that protocol family; cloud protocols are unaffected.
                switch ((ServerValidation)serverValidationInt)
                {
                    case ServerValidation.AcceptOnlySpecifiedFingerprint:
                        switch (so.Protocol)
                        {
                            case WinSCP.Protocol.Scp:
                            case WinSCP.Protocol.Sftp:
                                so.SshHostKeyFingerprint = sshHostKeyFingerprint;
                                break;

                            case WinSCP.Protocol.Ftp:
                            case WinSCP.Protocol.Webdav:
                                so.TlsHostCertificateFingerprint = sshHostKeyFingerprint;
                                break;
                        }
                        break;

                    case ServerValidation.AcceptAnyFingerprint:
                        switch (so.Protocol)
                        {
                            case WinSCP.Protocol.Scp:
                            case WinSCP.Protocol.Sftp:
                                so.SshHostKeyPolicy = WinSCP.SshHostKeyPolicy.GiveUpSecurityAndAcceptAny;
                                break;

                            case WinSCP.Protocol.Ftp:
                            case WinSCP.Protocol.Webdav:
                                so.GiveUpSecurityAndAcceptAnyTlsHostCertificate = true;
                                break;
                        }
                        break;
                }

                // Here fp only acts as a flag: non-empty means a fingerprint is scanned before
                // opening, and the algorithm is chosen later. Plain FTP, plain WebDAV and the
                // cloud protocols set it empty.
                string fp = "MD5";
                switch ((Protocol)protocol)
                {
                    case Protocol.SFTP:
                        fp = "MD5";
                        so.PortNumber = portNumber;
                        break;

                    case Protocol.SCP:
                        fp = "MD5";
                        so.PortNumber = portNumber;
                        break;

                    case Protocol.FTPPlain:
                        so.FtpMode = ftpPassiveMode ? WinSCP.FtpMode.Passive : WinSCP.FtpMode.Active;
                        so.FtpSecure = WinSCP.FtpSecure.None;
                        so.PortNumber = portNumber;
                        fp = "";
                        // Plain FTP clears any TLS acceptance settings that the validation switch
                        // may have set.
                        so.GiveUpSecurityAndAcceptAnyTlsHostCertificate = false;
                        so.TlsHostCertificateFingerprint = null;
                        break;

                    case Protocol.FTPSImplicit:
                        so.FtpMode = ftpPassiveMode ? WinSCP.FtpMode.Passive : WinSCP.FtpMode.Active;
                        so.FtpSecure = WinSCP.FtpSecure.Implicit;
                        fp = "MD5";
                        so.PortNumber = portNumber;
                        break;

                    case Protocol.FTPSExplicit:
                        so.FtpMode = ftpPassiveMode ? WinSCP.FtpMode.Passive : WinSCP.FtpMode.Active;
                        so.FtpSecure = WinSCP.FtpSecure.Explicit;
                        fp = "MD5";
                        so.PortNumber = portNumber;
                        break;

                    case Protocol.WebDAVPlain:
                        so.Secure = false;
                        so.PortNumber = portNumber;
                        fp = "";
                        so.GiveUpSecurityAndAcceptAnyTlsHostCertificate = false;
                        so.TlsHostCertificateFingerprint = null;
                        break;

                    case Protocol.WebDAVSSL:
                        so.Secure = true;
                        fp = "MD5";
                        so.PortNumber = portNumber;
                        break;

                    case Protocol.S3:
                    case Protocol.GoogleCloud:
                    case Protocol.DigitalOcean:
                        // Cloud protocols always use a secure connection and never receive
                        // portNumber, so the library default port applies.
                        so.Secure = true;
                        fp = "";
                        break;
                }

                this.cloudSession = new WinSCP.Session();

                // While the emergency directory exists, debug logging at level 2 goes there; a
                // DebugLogPath option below replaces that path.
                if (IsEmergencyLog())
                {
                    this.cloudSession.DebugLogLevel = 2;
                    this.cloudSession.DebugLogPath = GetEmergencyLogDirectory() + "\\AWFtpDebug-" + GetDateTimeFilename(".log");
                }

                try
                {
                    if (this.connectionCustomOptions != null)
                    {
                        if (this.connectionCustomOptions.Count() > 0)
                        {
                            foreach (Tuple<string, string> t in this.connectionCustomOptions)
                            {
                                // Keys containing a backslash are raw WinSCP configuration entries
                                // for the session. All other keys are handled by name or passed on
                                // as raw session settings.
                                if (t.Item1.Contains("\\"))
                                {
                                    this.cloudSession.AddRawConfiguration(t.Item1, t.Item2);
                                }
                                else
                                {
                                    switch (t.Item1)
                                    {
                                        case "TimeDifferenceHours":
                                            {
                                                // The hour count is converted by ToWinScpHours into
                                                // the hex text used for TimeDifference.
                                                so.AddRawSettings("TimeDifference", ToWinScpHours(t.Item2, false));
                                            }
                                            break;

                                        case "TimeDifferenceMinutes":
                                            {
                                                so.AddRawSettings("TimeDifference", ToWinScpHours(t.Item2, true));
                                            }
                                            break;

                                        case "DebugLogPath":
                                            {
                                                // E.g. "C:\logs" becomes "C:\logs\", and the two log
                                                // files get a local-time suffix with the day before
                                                // the month.
                                                var p = t.Item2.Trim();
                                                if (!p.EndsWith("\\"))
                                                    p = p + "\\";
                                                var postfix = System.DateTime.Now.ToString("-yyyy-dd-MM--HH-mm-ss");
                                                this.cloudSession.SessionLogPath = p + "cloud-ftp-calls" + postfix + ".log";
                                                this.cloudSession.DebugLogLevel = 2;
                                                this.cloudSession.DebugLogPath = p + "cloud-ftp-session" + postfix + ".log";
                                            }
                                            break;

                                        case "SyncEmptyDirectories":
                                            if (t.Item2.ToLower() == "off" || t.Item2.ToLower() == "0")
                                            {
                                                this.syncDirectoriesIncludeEmptyDirectories = false;
                                            }
                                            break;

                                        case "KeyPassphraseMode":
                                            // With key auth, mode "0" and an empty passphrase, the
                                            // null set earlier is replaced by a SecureString of
                                            // the empty passphrase, for SSH and TLS protocols
                                            // alike.
                                            if (useCertOrKeyAuth && t.Item2.ToLower() == "0" && privateKeyPassphrase == "")
                                            {
                                                switch (so.Protocol)
                                                {
                                                    case WinSCP.Protocol.Scp:
                                                    case WinSCP.Protocol.Sftp:
                                                        so.SecurePrivateKeyPassphrase = new NetworkCredential("", privateKeyPassphrase).SecurePassword;
                                                        break;

                                                    case WinSCP.Protocol.Ftp:
                                                    case WinSCP.Protocol.Webdav:
                                                        so.SecurePrivateKeyPassphrase = new NetworkCredential("", privateKeyPassphrase).SecurePassword;
                                                        break;
                                                }
                                            }
                                            break;

                                        default:
                                            so.AddRawSettings(t.Item1, t.Item2);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing option stops the connect before events are hooked or the session
                    // opened, leaving cloudSession assigned but not opened.
                    result = Globals.intError;
                    errorText = "Invalid custom options. " + e.Message;
                    return 777;
                }

                // Events are hooked before scanning and opening, so output produced during those
                // steps reaches the handler.
                RegisterOutDataEvent(this.cloudSession);
                RegisterTwoTransferEvents(this.cloudSession);                

                cloudSession.ExecutablePath = pathToWinScpExe;
                // Keeps the session's own timeout equal to the one in the options.
                cloudSession.Timeout = so.Timeout;
                
                if (fp != "")
                {
                    // Picks the algorithm: SHA-1 for TLS; for SSH, MD5 when the expected
                    // fingerprint contains ':' and SHA-256 otherwise.
                    if (so.Protocol == WinSCP.Protocol.Ftp || so.Protocol == WinSCP.Protocol.Webdav)
                    {
                        fp = "SHA-1";  // TLS
                    } else if (sshHostKeyFingerprint.Contains(":")) { 
                        fp = "MD5";  // SSH
                    } else
                    {
                        fp = "SHA-256";  // SSH
                    }
                    // Scans the server before opening, so the caller can see the fingerprint even
                    // if validation then fails.
                    var fingerPrint = cloudSession.ScanFingerprint(so, fp);
                    try
                    {
                        // Restores base64 padding on the last token, e.g. a 43-character SHA-256
                        // value gets one "=" to reach 44. The padded form is kept only when it
                        // decodes and re-encodes to the same text; any error leaves the
                        // fingerprint as scanned.
                        var parts = fingerPrint.Split(' ');
                        if (parts.Length >= 1)
                        {
                            var last = parts.Last();
                            var unpadded = last;
                            if (!last.Contains(":"))
                            {
                                while (last.Length % 4 != 0)
                                    last += "=";
                                if (last != unpadded && System.Convert.ToBase64String(System.Convert.FromBase64String(last)) == last)
                                {
                                    parts[parts.Length - 1] = last;
                                    fingerPrint = String.Join(" ", parts);
                                }
                            }
                        }
                    }
                    catch { }
                    // Sent through the output callback with a fixed marker in more. This path does
                    // not check the pointer, so SetCallbackOutputData must have run before
                    // connecting.
                    SendOutputDataCustom(fingerPrint, "{263ADDD6-8043-47C4-93B5-A00A07FA2C82}");

                    if (so.Protocol == WinSCP.Protocol.Ftp || so.Protocol == WinSCP.Protocol.Webdav)
                    {
                        // TLS
                        try
                        {
                            // For TLS a SHA-256 fingerprint is also sent; a failure of this second
                            // scan is ignored.
                            var fingerPrint2 = cloudSession.ScanFingerprint(so, "SHA-256");
                            SendOutputDataCustom(fingerPrint2, "{263ADDD6-8043-47C4-93B5-A00A07FA2C82}");
                        }
                        catch (Exception)
                        {
                        }
                    }
                    
                }

                // 120000 ms is two minutes.
                cloudSession.ReconnectTimeInMilliseconds = 120000;
                cloudSession.Open(so);
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
                EmergencyLog(e.ToString());
            }

            return 777;
        }

        /// <summary>
        /// Converts a whole number of hours or minutes into the hex text of the eight bytes of the
        /// equivalent day count as a double, in machine byte order. Non-numeric input counts as 0.
        /// E.g. "24" hours gives 1.0 days, which is "000000000000F03F" on a little-endian machine.
        /// </summary>
        private string ToWinScpHours(string minOrHours, bool inMinutes)
        {
            int v = 0;

            try
            {
                v = Convert.ToInt32(minOrHours);
            }
            catch (Exception)
            {
            }

            if (inMinutes)
            {
                byte[] bytes = BitConverter.GetBytes(TimeSpan.FromMinutes(v).TotalDays);
                return String.Join("", bytes.Select(b => b.ToString("X2")));

            }
            else
            {
                byte[] bytes = BitConverter.GetBytes(TimeSpan.FromHours(v).TotalDays);
                return String.Join("", bytes.Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// Fixed directory whose presence switches emergency logging on.
        /// </summary>
        private string GetEmergencyLogDirectory()
        {
            return @"C:\{3C222596-0874-46B8-97D7-566798C35F1A}";
        }

        /// <summary>
        /// Logging is on only while that directory exists; any error reading it counts as off.
        /// </summary>
        private bool IsEmergencyLog()
        {
            try
            {
                return Directory.Exists(GetEmergencyLogDirectory());
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Each call writes a new file with a timestamped name; any write failure is ignored.
        /// </summary>
        private void EmergencyLog(string text)
        {
            try
            {
                if (IsEmergencyLog())
                {
                    string logFilename = "AWftp-" + GetDateTimeFilename(".log");
                    File.WriteAllText(GetEmergencyLogDirectory() + "\\" + logFilename, text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// UTC time with the day before the month, plus the tick count so that names differ within
        /// the same second.
        /// </summary>
        private string GetDateTimeFilename(string ext)
        {
            return DateTime.UtcNow.ToString("yyyy-dd-MM--HH-mm-ss") + "-" + DateTime.UtcNow.Ticks.ToString() + ext;
        }

        /// <summary>
        /// Unregister removes an equal delegate, since delegates for the same method on the same
        /// instance compare equal.
        /// </summary>
        private void RegisterOutDataEvent(WinSCP.Session session)
        {
            if (session != null)
                session.OutputDataReceived += new WinSCP.OutputDataReceivedEventHandler(OutputDataReceivedEventHandler);
        }
        private void UnregisterOutDataEvent(WinSCP.Session session)
        {
            if (session != null)
                session.OutputDataReceived -= new WinSCP.OutputDataReceivedEventHandler(OutputDataReceivedEventHandler);
        }

        private void RegisterTwoTransferEvents(WinSCP.Session session)
        {
            if (session != null)
            {
                session.FileTransferred += new WinSCP.FileTransferredEventHandler(FileTransferred);
                session.FileTransferProgress += new WinSCP.FileTransferProgressEventHandler(FileTransferProgressEventHandler);
            }
        }
        private void UnregisterTwoTransferEvents(WinSCP.Session session)
        {
            if (session != null)
            {
                session.FileTransferred -= new WinSCP.FileTransferredEventHandler(FileTransferred);
                session.FileTransferProgress -= new WinSCP.FileTransferProgressEventHandler(FileTransferProgressEventHandler);
            }
        }

        /// <summary>
        /// Builds the shared transfer options: resume off, always overwrite, and speed limit 0 when
        /// limiting is off. Callers replace the empty FileMask with excludeMasks.
        /// </summary>
        private static WinSCP.TransferOptions TransferOptionsForUploadAndDownload(
            bool limitSpeed,
            int speedLimitKB,
            bool preserveDate,
            WinSCP.TransferMode transferModeWinScp)
        {
            WinSCP.TransferResumeSupport trs = new WinSCP.TransferResumeSupport();
            trs.State = WinSCP.TransferResumeSupportState.Off;
            
            WinSCP.TransferOptions transferOptions = new WinSCP.TransferOptions
            {
                FileMask = "",
                OverwriteMode = WinSCP.OverwriteMode.Overwrite,
                ResumeSupport = trs,
                PreserveTimestamp = preserveDate,
                SpeedLimit = limitSpeed ? speedLimitKB : 0,
                TransferMode = transferModeWinScp
            };

            return transferOptions;
        }

        /// <summary>
        /// Uploads a file or mask. When overwrite is false and the target exists as a file, it
        /// returns success without transferring anything. Permissions are applied only when
        /// setPermissions is true.
        /// </summary>
        public int UploadFiles(
            ref int result,
            ref string errorText,
            string localFile,
            string remoteFile,
            bool deleteAfterUpload,
            bool limitSpeed,
            int speedLimitKB,
            int transferMode,
            bool overwrite,
            bool preserveDate,
            bool setPermissions,
            string permissionsOctal)
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                // Checked only when localFile is an existing single file, so masks skip it. A
                // remote path ending in "/" gets the file name appended, e.g. "/in/" with "a.txt"
                // gives "/in/a.txt".
                if (!overwrite && File.Exists(localFile))
                {
                    string target = FixS3PathNaming(remoteFile.EndsWith("/") ? remoteFile + Path.GetFileName(localFile) : remoteFile);
                    if (cloudSession.FileExists(target) && !cloudSession.GetFileInfo(target).IsDirectory)
                        return 777;
                }

                WinSCP.FilePermissions filePerms = null;

                    
                if (setPermissions)
                {
                    // Digits are read as a decimal number and printed back in three places: "0644"
                    // gives "644", "000" gives "0" and then "000", "7" gives "007". Non-digit text
                    // throws and is reported as the error.
                    int intValue = Convert.ToInt32(permissionsOctal.TrimStart('0').PadLeft(1, '0'));
                    filePerms = new WinSCP.FilePermissions { Octal = intValue.ToString("000") };
                }
                
                var transferModeWinScp = BririlixTransferModeToWinScpMode(transferMode);
                var transferOptions = TransferOptionsForUploadAndDownload(limitSpeed,
                    speedLimitKB,
                    preserveDate,
                    transferModeWinScp);
                transferOptions.FilePermissions = filePerms;
                transferOptions.FileMask = this.excludeMasks;

                WinSCP.TransferOperationResult tor = cloudSession.PutFiles(localFile,
                    FixS3PathNaming(remoteFile),
                    deleteAfterUpload,
                    transferOptions);

                // Each transferred file is reported as a VariableAdd callback with an empty
                // direction tag.
                if (tor.IsSuccess)
                {
                    foreach (WinSCP.TransferEventArgs tea in tor.Transfers)
                    {
                        this.ReportFileTransferred(1, FileCallbackType.VariableAdd, tea.FileName, "", tea.Destination, "");
                    }
                }

                if (!tor.IsSuccess)
                {
                    result = Globals.intError;
                    if (tor.Failures.Count() > 0)
                    {
                        errorText = tor.Failures[0].Message;
                    }
                }
            }
            catch (TimeoutException e)
            {
                this.connectionTimeout = true;
                result = Globals.intError;
                errorText = e.Message;
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
            }
            return 777;
        }
        
        /// <summary>
        /// Downloads a remote file or mask. When overwrite is false and the local target exists, it
        /// returns success without transferring anything.
        /// </summary>
        public int DownloadFiles(
            ref int result,
            ref string errorText,
            string localFile,
            string remoteFile,
            bool deleteAfterDownload,
            bool limitSpeed,
            int speedLimitKB,
            int transferMode,
            bool overwrite,
            bool preserveDate)
        {
            result = Globals.intSuccess;
            
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                // E.g. "C:\in\" with "/a/b.txt" gives "C:\in\b.txt"; a local path without a
                // trailing separator is used as is.
                string target = localFile.EndsWith("\\") || localFile.EndsWith("/") ? Path.Combine(localFile, remoteFile.Substring(remoteFile.LastIndexOf('/') + 1)) : localFile;
                if (!overwrite && File.Exists(target))
                    return 777;

                var transferModeWinScp = BririlixTransferModeToWinScpMode(transferMode);
                var transferOptions = TransferOptionsForUploadAndDownload(limitSpeed,
                    speedLimitKB,
                    preserveDate,
                    transferModeWinScp);
                transferOptions.FileMask = this.excludeMasks;

                // GetFiles receives localFile as given; the computed target is only used for the
                // existence check.
                WinSCP.TransferOperationResult tor = cloudSession.GetFiles(
                        FixS3PathNaming(remoteFile),
                        localFile,
                        deleteAfterDownload,
                        transferOptions);

                if (tor.IsSuccess)
                {
                    foreach (WinSCP.TransferEventArgs tea in tor.Transfers)
                    {
                        this.ReportFileTransferred(1, FileCallbackType.VariableAdd, tea.FileName, "", tea.Destination, "");
                    }
                }

                // Only the first failure's message is returned.
                if (!tor.IsSuccess)
                {
                    result = Globals.intError;
                    if (tor.Failures.Count() > 0)
                    {
                        errorText = tor.Failures[0].Message;
                    }
                }
            }
            catch (TimeoutException e)
            {
                this.connectionTimeout = true;
                result = Globals.intError;
                errorText = e.Message;
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
            }

            return 777;
        }

        /// <summary>
        /// Turns null into an empty string before text crosses to native code.
        /// </summary>
        private string PreventNullString(string s)
        {
            if (s == null)
                return "";

            return s;
        }

        /// <summary>
        /// Converts the pointer on every call and does not check it for zero; callers check it
        /// first.
        /// </summary>
        private void SendOutputDataCustom(string data, string more)
        {
            CppCallbackFromWINSCP_OutputData f;
            f = (CppCallbackFromWINSCP_OutputData)Marshal.GetDelegateForFunctionPointer(callbackOutputData, typeof(
                CppCallbackFromWINSCP_OutputData));
            f(pTaskStateForCallback, PreventNullString(data), PreventNullString(more));
        }

        /// <summary>
        /// Runs for each output line from the session.
        /// </summary>
        private void OutputDataReceivedEventHandler(object sender, WinSCP.OutputDataReceivedEventArgs e)
        {
            var d = e.Data.Trim();

            // The trimmed line is compared; "try again" counts as a drop only when the line does
            // not mention "bucket".
            if (d == "No session." || 
                (d.StartsWith("Session '") && d.EndsWith("' unexpectedly closed.")) || 
                (d.StartsWith("Session '") && d.EndsWith("' unexpectedly closed")) || 
                d.EndsWith("Software caused connection abort") ||
                d.Contains("Server unexpectedly closed network connection") ||
                (d.Contains("try again") && !d.Contains("bucket")) ||
                d.Contains("did not properly respond after a period of time") ||
                d.Contains("was forcibly closed by the remote host") ||
                d.Contains("ErrorSlowDown") ||
                d.Contains("Service Unavailable") ||
                d.Contains("Reduce your request rate") ||
                d.Contains("Service is unavailable"))
            {
                this.connectionDropped = true;
            }

            ShowDebugData("A: ", e.Data);

            if ((this.callbackOutputData != IntPtr.Zero) && this.pTaskStateForCallback != IntPtr.Zero)
            {
                // The untrimmed line is forwarded with an empty more value.
                this.SendOutputDataCustom(e.Data, "");
            }
        }

        private void ShowDebugData(string label, string data)
        {
        }

        private void FileTransferProgressEventHandler(object sender, WinSCP.FileTransferProgressEventArgs e)
        {
            ShowDebugData("B: ", PreventNullString(e.FileName));

            if ((this.callbackProgress != IntPtr.Zero) && this.pTaskStateForCallback != IntPtr.Zero)
            {
                CppCallbackFromWINSCP_Progress f;
                f = (CppCallbackFromWINSCP_Progress)Marshal.GetDelegateForFunctionPointer(this.callbackProgress, typeof(CppCallbackFromWINSCP_Progress));
                // Fractions are scaled by 10000, so 0.5 is sent as 5000; CPS is truncated to an
                // int.
                int itemToCancel = f(pTaskStateForCallback,
                    PreventNullString(e.FileName),
                    (int)(e.FileProgress * 10000),
                    (int)(e.OverallProgress * 10000),
                    (int)e.CPS,
                    "");
                if (itemToCancel == 1)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Calls the native file callback only when both its pointer and the task state are set.
        /// </summary>
        private void ReportFileTransferred(int success, FileCallbackType fileCallbackType, string filename, string error, string destination, string more)
        {
            if (this.callbackFile != IntPtr.Zero && this.pTaskStateForCallback != IntPtr.Zero)
            {
                CppCallbackFromWINSCP_File f;
                f = (CppCallbackFromWINSCP_File)Marshal.GetDelegateForFunctionPointer(this.callbackFile, typeof(CppCallbackFromWINSCP_File));
                f(pTaskStateForCallback,
                    success,
                    (int)fileCallbackType,
                    PreventNullString(filename),
                    PreventNullString(error),
                    PreventNullString(destination),
                    PreventNullString(more));
            }
        }

        /// <summary>
        /// Sends exactly three callbacks per transferred file: the transfer result, then Chmod or
        /// NoChmod, then Touch or NoTouch.
        /// </summary>
        private void FileTransferred(object sender, WinSCP.TransferEventArgs e)
        {
            ShowDebugData("C: ", PreventNullString(e.FileName));

            if (e.Error == null)
            {
                this.ReportFileTransferred(1, FileCallbackType.FileErrorOrSuccess, e.FileName, "", e.Destination, "");
            }
            else
            {
                this.ReportFileTransferred(0, FileCallbackType.FileErrorOrSuccess, e.FileName, e.Error.Message, e.Destination, "");
            }

            if (e.Chmod != null)
            {
                if (e.Chmod.Error == null)
                {
                    this.ReportFileTransferred(1, FileCallbackType.Chmod, e.FileName, "", e.Destination, e.Chmod.FilePermissions.Octal);
                }
                else
                {
                    // On a chmod error the message goes in more, and error stays empty.
                    this.ReportFileTransferred(0, FileCallbackType.Chmod, e.FileName, "", e.Destination, e.Chmod.Error.Message);
                }
            }
            else
            {
                this.ReportFileTransferred(1, FileCallbackType.NoChmod, e.FileName, "", e.Destination, "");
            }

            if (e.Touch != null)
            {
                if (e.Touch.Error == null)
                {
                    // The "G" format uses the current culture.
                    this.ReportFileTransferred(1, FileCallbackType.Touch, e.FileName, "", e.Destination, e.Touch.LastWriteTime.ToString("G"));
                }
                else
                {
                    this.ReportFileTransferred(0, FileCallbackType.Touch, e.FileName, "", e.Destination, e.Touch.Error.Message);
                }
            }
            else
            {
                this.ReportFileTransferred(1, FileCallbackType.NoTouch, e.FileName, "", e.Destination, "");
            }
        }

        public int MoveOrRenameFile(ref int result, ref string errorText, string file, string destination)
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                // A bare destination name keeps the source folder: "/a/b.txt" with "c.txt" gives
                // "/a/c.txt". A destination containing "/" is used as is.
                if (file.Contains("/") && !destination.Contains("/"))
                    destination = file.Substring(0, file.LastIndexOf('/') + 1) + destination;

                cloudSession.MoveFile(FixS3PathNaming(file), FixS3PathNaming(destination));
            }
            catch (TimeoutException e)
            {
                this.connectionTimeout = true;
                result = Globals.intError;
                errorText = e.Message;
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
            }
            return 777;
        }

        public int CreateRemoteDirectory(ref int result, ref string errorText, string directory)
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                cloudSession.CreateDirectory(FixS3PathNaming(directory));
            }
            catch (TimeoutException e)
            {
                this.connectionTimeout = true;
                result = Globals.intError;
                errorText = e.Message;
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
            }
            return 777;
        }

        public int RemoveRemoteFile(ref int result, ref string errorText, string file)
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                // Removes one path or mask after the bucket rewrite.
                WinSCP.RemovalOperationResult ror = cloudSession.RemoveFiles(FixS3PathNaming(file));

                if (!ror.IsSuccess)
                {
                    result = Globals.intError;
                    if (ror.Failures.Count() > 0)
                    {
                        errorText = ror.Failures[0].Message;
                    }
                }

                // Each removal is reported with this fixed text as its destination, even when the
                // overall result failed.
                string removedMarker = "{4120787C-44AD-4262-A04A-6F4B73E0F569}";
                foreach (WinSCP.RemovalEventArgs rea in ror.Removals)
                {
                    this.ReportFileTransferred(rea.Error == null ? 1 : 0, FileCallbackType.FileErrorOrSuccess, rea.FileName, rea.Error == null ? "" : rea.Error.Message, removedMarker, "");
                }
            }
            catch (TimeoutException e)
            {
                this.connectionTimeout = true;
                result = Globals.intError;
                errorText = e.Message;
            }
            catch (Exception e)
            {
                result = Globals.intError;
                errorText = e.Message;
            }
            return 777;
        }
    }
}
