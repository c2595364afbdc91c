/*
 * Queries and changes remote state through the shared WinSCP session that ConnectFtpAndCloud
 * opens: it closes the session, reads one file's details, runs a command, lists a directory and
 * synchronizes directories. Every public operation fills result and errorText through ref
 * parameters and returns the constant 777 whatever happens, so callers must read result rather
 * than the return value. Each operation first checks cloudSession and fails with the not-found
 * message when no session is open. A TimeoutException also sets connectionTimeout, which
 * IsConnectionTimeout exposes. Sync results are forwarded one item at a time through
 * ReportFileTransferred to the native file callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace AutomationWorkshopServiceNet
{
    public partial class CAutomationWorkshopFTP
    {
        /// <summary>
        /// The single shared session; null means no connection, and every operation checks it
        /// before use. ConnectFtpAndCloud assigns it and CloseConnection clears it.
        /// </summary>
        private WinSCP.Session cloudSession = null;
        /// <summary>
        /// Key/value pairs collected by SetAdditionalConnectionOptions, created on the first add.
        /// ConnectFtpAndCloud appends its own defaults here too and applies all entries in
        /// insertion order, so duplicate keys are kept and each one is applied.
        /// </summary>
        private List<Tuple<string, string>> connectionCustomOptions = null;

        /// <summary>
        /// Message of the exception thrown when an operation runs while cloudSession is null.
        /// </summary>
        private const string ConnectionNotFoundError = "Connection is closed or not found.";

        /// <summary>
        /// Native function pointers set by the Set*Callback methods; IntPtr.Zero means not
        /// registered, and the event handlers then skip the native call.
        /// </summary>
        private IntPtr callbackOutputData;
        private IntPtr callbackProgress;
        private IntPtr callbackFile;
        /// <summary>
        /// Opaque native state passed back as the first argument of every callback. All three
        /// setters write it, so the setter called last decides its value.
        /// </summary>
        private IntPtr pTaskStateForCallback;

        /// <summary>
        /// Mask assigned to TransferOptions.FileMask for uploads, downloads and syncs; empty means
        /// no mask.
        /// </summary>
        private string excludeMasks = "";

        /// <summary>
        /// Raised by OutputDataReceivedEventHandler on known disconnect messages or by a special
        /// option pair; reset at the start of each connect.
        /// </summary>
        private bool connectionDropped = false;
        /// <summary>
        /// Raised when an operation catches a TimeoutException; reset at the start of each connect.
        /// </summary>
        private bool connectionTimeout = false;
        /// <summary>
        /// Bucket derived from the host during connect; while it is null, FixS3PathNaming returns
        /// paths unchanged.
        /// </summary>
        private string s3BucketName = null;

        /// <summary>
        /// Cleared by the SyncEmptyDirectories custom option with "off" or "0"; SyncDirs then adds
        /// the ExcludeEmptyDirectories raw setting.
        /// </summary>
        private bool syncDirectoriesIncludeEmptyDirectories = true;

        /// <summary>
        /// A graceful disconnect closes the session and detaches the event handlers before
        /// disposing it; otherwise the session is only disposed. If any step throws, the error is
        /// reported but the field is still set to null, so a later connect starts fresh.
        /// </summary>
        public int CloseConnection(ref int result, ref string errorText, bool gracefulDisconnect)
        {
            result = Globals.intSuccess;
            if (this.cloudSession != null)
            {
                try
                {
                    if (gracefulDisconnect)
                    {
                        this.cloudSession.Close();
                        UnregisterOutDataEvent(this.cloudSession);
                        UnregisterTwoTransferEvents(this.cloudSession);
                    }
                    this.cloudSession.Dispose();
                    this.cloudSession = null;
                }
                catch (Exception e)
                {
                    // Close can throw when the link is already gone; the second Dispose below
                    // releases what remains.
                    result = Globals.intError;
                    errorText = e.Message;
                    // the session may be gone already: release what is left of it
                    try
                    {
                        this.cloudSession.Dispose();
                    }
                    catch (Exception) { }
                    this.cloudSession = null;
                }
            }
            // Always 777; the outcome is carried only by result and errorText.
            return 777;
        }

        /// <summary>
        /// Converts the flag to 1 or 0 so the caller receives a plain int.
        /// </summary>
        public int IsConnectionDropped()
        {
            return connectionDropped ? 1 : 0;
        }

        public int IsConnectionTimeout()
        {
            return connectionTimeout ? 1 : 0;
        }


        /// <summary>
        /// Native receiver of session output lines, called with stdcall and with both strings
        /// marshalled as UTF-16; the native signature must match exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CppCallbackFromWINSCP_OutputData(IntPtr pTaskState, [MarshalAs(UnmanagedType.LPWStr)] string data, [MarshalAs(UnmanagedType.LPWStr)] string more);

        /// <summary>
        /// Native progress receiver; a return of 1 makes FileTransferProgressEventHandler cancel
        /// the current transfer. Both progress values arrive multiplied by 10000.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CppCallbackFromWINSCP_Progress(
            IntPtr pTaskState,
            [MarshalAs(UnmanagedType.LPWStr)] string filename,
            int fileProgress,
            int overallProgress,
            int CPS,
            [MarshalAs(UnmanagedType.LPWStr)] string more);

        /// <summary>
        /// Native per-file receiver: success is 1 or 0, fileCallbackType is a FileCallbackType
        /// ordinal, and more carries an extra value such as octal permissions, a timestamp or a D,
        /// U or R direction letter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CppCallbackFromWINSCP_File(
            IntPtr pTaskState,
            int success,
            int fileCallbackType,
            [MarshalAs(UnmanagedType.LPWStr)] string filename,
            [MarshalAs(UnmanagedType.LPWStr)] string error,
            [MarshalAs(UnmanagedType.LPWStr)] string destination,
            [MarshalAs(UnmanagedType.LPWStr)] string more);

        /// <summary>
        /// Fills the ref parameters for one remote file. The date is formatted yyyy-MM-dd-HH-mm-ss,
        /// and permissions gets the lowercased file type prepended.
        /// </summary>
        public int RemoteFileInfo(
            ref int result,
            ref string errorText,
            string file,
            ref string lastModifiedDate,
            ref long size,
            ref string permissions,
            ref string permissionsOctal,
            ref string owner,
            ref string group)
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                // With a bucket known, a path such as "x" that is not found as given is looked up
                // as "/bucket/x".
                file = FixS3PathNaming(file);

                WinSCP.RemoteFileInfo wrfi = cloudSession.GetFileInfo(file);
                lastModifiedDate = wrfi.LastWriteTime.ToString("yyyy-MM-dd-HH-mm-ss");

                // A zero DateTime (DateTime.MinValue) formats to this text; in that case the date
                // is taken from a listing of the parent directory instead.
                if (lastModifiedDate == "0001-01-01-00-00-00")
                {
                    // Any error in this fallback is swallowed, and the zero date then stays in
                    // lastModifiedDate.
                    try
                    {
                        // Path.GetDirectoryName returns Windows separators, e.g. "/data/a.txt"
                        // gives "\data", which Replace turns back into "/data".
                        var dir = Path.GetDirectoryName(file).Replace('\\', '/');

                        var i = cloudSession.ListDirectory(dir);

                        // Entries are matched on the exact full path, and the loop stops at the
                        // first match.
                        foreach (var x in i.Files)
                        {
                            if (x.FullName == file)
                            {
                                lastModifiedDate = x.LastWriteTime.ToString("yyyy-MM-dd-HH-mm-ss");
                                break;
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Null permissions become empty strings, so the caller never receives null.
                if (wrfi.FilePermissions == null)
                {
                    permissions = "";
                    permissionsOctal = "";
                }
                else
                {
                    permissions = wrfi.FilePermissions.Text;
                    permissionsOctal = wrfi.FilePermissions.Octal;
                }

                // E.g. type "d" and text "rwxr-xr-x" give "drwxr-xr-x"; with null permissions only
                // the type letter remains.
                permissions = wrfi.FileType.ToString().ToLower() + permissions;

                // Null owner or group becomes an empty string.
                owner = wrfi.Owner == null ? "" : wrfi.Owner;
                group = wrfi.Group == null ? "" : wrfi.Group;

                size = wrfi.Length;
            }
            catch (TimeoutException e)
            {
                // The flag stays set until the next connect, so IsConnectionTimeout still reports
                // it after this call returns.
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
        /// Runs one command on the remote side and returns its standard output, error output and
        /// exit code.
        /// </summary>
        public int RemoteCommand(ref int result, ref string errorText, string command, ref string outStd, ref string outErr, ref long exitCode)
        {
            result = Globals.intSuccess;
            try
            {
                // Only one trailing semicolon is removed: "ls;" becomes "ls", while "ls;;" becomes
                // "ls;".
                if (command.EndsWith(";"))
                    command = command.Substring(0, command.Length - 1);

                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                WinSCP.CommandExecutionResult cer = cloudSession.ExecuteCommand(command);
                outStd = cer.Output;
                outErr = cer.ErrorOutput;
                exitCode = cer.ExitCode;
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
        /// Appends a NUL separator before every item except the first, then the text with null
        /// turned into an empty string.
        /// </summary>
        private void AppendListDirItem(StringBuilder sb, string text, bool skipSeparator)
        {
            if (!skipSeparator)
                sb.Append("\0");
            sb.Append(PreventNullString(text));
        }

        /// <summary>
        /// Returns a listing as eight parallel NUL-separated strings, where the n-th item of each
        /// string belongs to the same entry. E.g. files a (10 bytes) and b (20 bytes) give
        /// filenames "a\0b" and sizes "10\020". An empty directory yields empty strings. The path
        /// is passed on without bucket rewriting.
        /// </summary>
        public int RemoteListDir(
            ref int result,
            ref string errorText,
            string path,
            ref string filenames,
            ref string owners,
            ref string groups,
            ref string sizes,
            ref string fileTypes,
            ref string permissions,
            ref string permissionsOctal,
            ref string lastModifiedDates
            )
        {
            result = Globals.intSuccess;
            try
            {
                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                StringBuilder filenamesText = new StringBuilder();
                StringBuilder ownersText = new StringBuilder();
                StringBuilder groupsText = new StringBuilder();
                StringBuilder sizesText = new StringBuilder();
                StringBuilder fileTypesText = new StringBuilder();
                StringBuilder permissionsText = new StringBuilder();
                StringBuilder permissionsOctalText = new StringBuilder();
                StringBuilder lastModifiedDatesText = new StringBuilder();

                WinSCP.RemoteDirectoryInfo dirInfo = cloudSession.ListDirectory(path);
                // Stays true until the first entry that is kept, so skipped "." or ".." entries at
                // the start add no leading separator.
                bool skipSeparator = true;

                foreach (WinSCP.RemoteFileInfo fileInfo in dirInfo.Files)
                {
                    // Parent, self and nameless entries are dropped from every list alike, which
                    // keeps the lists aligned.
                    if (fileInfo.IsParentDirectory == true || fileInfo.IsThisDirectory || fileInfo.Name.Length == 0)
                    {
                        // Ignore
                    }
                    else
                    {
                        AppendListDirItem(filenamesText, fileInfo.Name, skipSeparator);
                        AppendListDirItem(ownersText, fileInfo.Owner, skipSeparator);
                        AppendListDirItem(groupsText, fileInfo.Group, skipSeparator);
                        AppendListDirItem(sizesText, fileInfo.Length.ToString(), skipSeparator);
                        AppendListDirItem(fileTypesText, fileInfo.FileType.ToString(), skipSeparator);

                        // An empty item is still appended when permissions are missing, so all
                        // eight lists keep the same count.
                        if (fileInfo.FilePermissions != null)
                        {
                            AppendListDirItem(permissionsText, fileInfo.FilePermissions.Text, skipSeparator);
                            AppendListDirItem(permissionsOctalText, fileInfo.FilePermissions.Octal, skipSeparator);
                        }
                        else
                        {
                            AppendListDirItem(permissionsText, "", skipSeparator);
                            AppendListDirItem(permissionsOctalText, "", skipSeparator);
                        }
                        // Same date format as RemoteFileInfo, so callers can parse both the same
                        // way.
                        AppendListDirItem(lastModifiedDatesText, fileInfo.LastWriteTime.ToString("yyyy-MM-dd-HH-mm-ss"), skipSeparator);
                        skipSeparator = false;
                    }
                }

                filenames = filenamesText.ToString();
                owners = ownersText.ToString();
                groups = groupsText.ToString();
                sizes = sizesText.ToString();
                fileTypes = fileTypesText.ToString();
                permissions = permissionsText.ToString();
                permissionsOctal = permissionsOctalText.ToString();
                lastModifiedDates = lastModifiedDatesText.ToString();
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
        /// Maps the caller's direction code: 0 is Remote, 1 is Local and 2 is Both; any other value
        /// falls back to Remote.
        /// </summary>
        private WinSCP.SynchronizationMode BririlixSyncModeToWinScpMode(int m)
        {
            switch (m)
            {
                case 1:
                    return WinSCP.SynchronizationMode.Local;

                case 0:
                    return WinSCP.SynchronizationMode.Remote;

                case 2:
                    return WinSCP.SynchronizationMode.Both;
            }
            return WinSCP.SynchronizationMode.Remote;
        }

        /// <summary>
        /// Maps criteria codes 0 to 3 onto None, Time, Size and Either; any other value gives None.
        /// </summary>
        private WinSCP.SynchronizationCriteria BririlixSyncCriteriaToWinScpCriteria(int c)
        {
            switch (c)
            {
                case 0:
                    return WinSCP.SynchronizationCriteria.None;

                case 1:
                    return WinSCP.SynchronizationCriteria.Time;

                case 2:
                    return WinSCP.SynchronizationCriteria.Size;

                case 3:
                    return WinSCP.SynchronizationCriteria.Either;
            }

            return WinSCP.SynchronizationCriteria.None;
        }

        /// <summary>
        /// Synchronizes a local and a remote directory. Permission settings are rejected before
        /// anything runs. The run uses the transfer mode, speed limit, timestamp preservation,
        /// exclude mask and empty-directory setting. On success each download, upload and removal
        /// is reported as a VariableAdd file callback tagged D, U or R.
        /// </summary>
        public int SyncDirs(
            ref int result,
            ref string errorText,
            string localPath,
            string remotePath,
            bool removeFiles,
            bool mirror,
            bool limitSpeed,
            int speedLimitKB,
            int transferMode,
            bool preserveDate,
            bool setPermissions,
            string permissionsOctal,
            int syncDirection,
            int syncCriteria)
        {
            result = Globals.intSuccess;
            try
            {
                // Either permission option aborts with an error before the session is touched.
                if (setPermissions == true)
                {
                    throw new Exception("Not suported function 47234754354221");
                }

                if (permissionsOctal.Length > 0)
                {
                    throw new Exception("Not suported function 47234754354222");
                }

                if (this.cloudSession == null)
                    throw new Exception(CAutomationWorkshopFTP.ConnectionNotFoundError);

                var transferModeWinScp = BririlixTransferModeToWinScpMode(transferMode);
                var transferOptions = TransferOptionsForUploadAndDownload(limitSpeed,
                    speedLimitKB,
                    preserveDate,
                    transferModeWinScp);


                // Cleared so the sync applies no permissions to transferred files.
                transferOptions.FilePermissions = null;

                if (this.syncDirectoriesIncludeEmptyDirectories == false)
                {
                    transferOptions.AddRawSettings("ExcludeEmptyDirectories", "1");
                }

                // Replaces the empty mask set by TransferOptionsForUploadAndDownload.
                transferOptions.FileMask = this.excludeMasks;

                WinSCP.SynchronizationResult sr = cloudSession.SynchronizeDirectories(
                    BririlixSyncModeToWinScpMode(syncDirection),
                    localPath,
                    FixS3PathNaming(remotePath),
                    removeFiles,
                    mirror,
                    BririlixSyncCriteriaToWinScpCriteria(syncCriteria), // None Time Size Either
                    transferOptions);

                // Items are reported only when the whole sync succeeded; partial results of a
                // failed sync are not forwarded.
                if (sr.IsSuccess)
                {
                    foreach (WinSCP.TransferEventArgs tea in sr.Downloads)
                    {
                        this.ReportFileTransferred(1, FileCallbackType.VariableAdd, tea.FileName, "", tea.Destination, "D");
                    }
                    foreach (WinSCP.TransferEventArgs tea in sr.Uploads)
                    {
                        this.ReportFileTransferred(1, FileCallbackType.VariableAdd, tea.FileName, "", tea.Destination, "U");
                    }
                    foreach (WinSCP.RemovalEventArgs tea in sr.Removals)
                    {
                        this.ReportFileTransferred(1, FileCallbackType.VariableAdd, tea.FileName, "", "", "R");
                    }
                }

                // Only the first failure's message is returned; when no failure is listed,
                // errorText keeps its incoming value.
                if (!sr.IsSuccess)
                {
                    result = Globals.intError;
                    if (sr.Failures.Count() > 0)
                    {
                        errorText = sr.Failures[0].Message;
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
    }
}
