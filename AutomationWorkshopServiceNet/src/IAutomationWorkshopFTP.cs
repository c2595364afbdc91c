/*
 * Declares the COM-visible contract for remote file work: connection setup, uploads, downloads,
 * moves, directory creation, file removal, file info, remote commands, listing, directory sync and
 * disconnect. Most operations return an int and report an outcome through ref result and ref
 * errorText. No operation after ConnectFtpAndCloud takes a connection handle, so each relies on
 * the connection state held by the implementing object. Callbacks, extra connection options and
 * exclude masks are also stored on that object through the setter methods.
 */
using System;
using System.Runtime.InteropServices;

using WinSCP; // WinSCPnet.dll

namespace AutomationWorkshopServiceNet
{
    //Interface for registration DLL

    [Guid("89019266-ACE1-4F35-8C63-AE40493763F5")]
    [ComVisible(true)]
    public interface IAutomationWorkshopFTP
    {
        /// <summary>
        /// Takes both password and key-based credentials, with usePassword and useCertOrKeyAuth
        /// choosing which ones apply.
        /// </summary>
        int ConnectFtpAndCloud(ref int result, ref string errorText, 
            string hostname, string username, string password, int portNumber, 
            string privateKeyPassphrase, int protocol, string sshHostKeyFingerprint, string sshPrivateKeyPath, int timeoutInMilliseconds, string pathToWinScpExe,
            bool usePassword, bool useCertOrKeyAuth, int serverValidationInt, bool ftpPassiveMode);

        int UploadFiles(ref int result, ref string errorText,
            string localFile, string remoteFile, bool deleteAfterUpload,
            bool limitSpeed, int speedLimitKB, int transferMode, bool overwrite,
            bool preserveDate, bool setPermissions, string permissionsOctal);

        int DownloadFiles(ref int result, ref string errorText,
            string localFile, string remoteFile, bool deleteAfterDownload,
            bool limitSpeed, int speedLimitKB, int transferMode, bool overwrite,
            bool preserveDate);

        int MoveOrRenameFile(ref int result, ref string errorText,
            string file, string destination);

        int CreateRemoteDirectory(ref int result, ref string errorText,
            string directory);

        int RemoveRemoteFile(ref int result, ref string errorText,
            string file);

        int RemoteFileInfo(ref int result, ref string errorText,
            string file, ref string lastModifiedDate, ref Int64 size, 
            ref string permissions, ref string permissionsOctal, ref string owner, ref string group);

        int RemoteCommand(ref int result, ref string errorText,
            string command, ref string outStd, ref string outErr, ref Int64 exitCode);


        /// <summary>
        /// Results come back as separate strings, one per attribute, rather than as a collection.
        /// </summary>
        int RemoteListDir(ref int result, ref string errorText,
            string path, ref string filenames, ref string owners,
            ref string groups, ref string sizes, ref string fileTypes,
            ref string permissions, ref string permissionsOctal, ref string lastModifiedDates);

        int SyncDirs(ref int result, ref string errorText,
            string localPath, string remotePath, bool removeFiles,
            bool mirror, bool limitSpeed, int speedLimitKB,
            int transferMode, bool preserveDate, bool setPermissions,
            string permissionsOctal, int syncDirection, int syncCriteria);

        int CloseConnection(ref int result, ref string errorText,
            bool gracefulDisconnect);

        /// <summary>
        /// Unlike the transfer methods, these two take no ref result or errorText and answer only
        /// through the returned int.
        /// </summary>
        int IsConnectionDropped();

        int IsConnectionTimeout();

        /// <summary>
        /// Each callback arrives as a raw unmanaged pointer rather than a delegate, paired with a
        /// second pointer passed alongside it.
        /// </summary>
        void SetCallbackOutputData(IntPtr callback, IntPtr pThis);
        void SetCallbackProgress(IntPtr callback, IntPtr pThis);
        void SetCallbackFile(IntPtr callback, IntPtr pThis);

        /// <summary>
        /// These setters return nothing, so they cannot report a bad key, value or mask to the
        /// caller.
        /// </summary>
        void SetAdditionalConnectionOptions(string key, string value);
        void SetExcludeMasks(string excludeMasks);

        /// <summary>
        /// Pairs with the three SetCallback methods above.
        /// </summary>
        void ClearCallbacks();
    }
}
