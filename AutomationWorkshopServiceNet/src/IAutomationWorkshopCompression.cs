/*
 * Declares the COM-visible contract for creating, extracting and inspecting archives. Every method
 * returns Int32 and also reports an outcome through ref result and ref errorText.
 * GetCurrentFilename, UncompressOne and UncompressFree take no archive path, so they act on
 * whatever state the implementing object kept from an earlier call.
 */
using System;
using System.Runtime.InteropServices;

namespace AutomationWorkshopServiceNet
{
    //Interface for registration DLL

    [Guid("367EF8E5-5FEB-4E83-8E32-6ADF30245258")]
    [ComVisible(true)]
    public interface IAutomationWorkshopCompression
    {
        /// <summary>
        /// File and folder lists arrive as single strings paired with listSeparator, since each
        /// list parameter is a plain string.
        /// </summary>
        Int32 Compress(ref int result, ref string errorText, 
            string fileListToZip, string pathListInZip, string folderListToZip, string pathFolderListInZip, 
            string listSeparator, 
            string archiveFile, int archiveType, int compressionLevel, 
            int encryptionType, string password, bool unicode, bool zip64, 
            bool volumeSplit, long volumeSize, string tempFolder);

        Int32 Uncompress(ref int result, ref string errorText, 
            string extractFilesMask, string destinationFolder, 
            string listSeparator, 
            string archiveFile, int archiveType, string password,
            bool replaceExisting, bool useFolderStructure, string tempFolder);

        /// <summary>
        /// Reports its answers through ref parameters: a name plus whether that entry is a folder.
        /// </summary>
        Int32 GetCurrentFilename(ref int result, ref string errorText, ref string filename, ref bool isFolder);

        Int32 UncompressOne(ref int result, ref string errorText, ref bool skipped, ref bool isFolder);

        Int32 UncompressFree(ref int result, ref string errorText);

        /// <summary>
        /// Besides the file list, returns counts and sizes as 64-bit values through ref parameters.
        /// </summary>
        Int32 GetInfo(ref int result, ref string errorText, 
            string archiveFile, ref string listOfFiles, ref Int64 numberOfFiles, ref Int64 compressedSize, ref Int64 uncompressedSize,
            int archiveType);
    }
}
