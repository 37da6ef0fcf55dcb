/*
 * Declares receive-side helpers: directory and file-path lookups by user, md5 or bpk resource, a
 * check of a file path against an md5, building a PostBackFileInfo, and access to the upload
 * database service.
 */
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Interface;

namespace Server.Module.ReceiveService.Interface;

public interface IReceiveProvider
{
    IUploadDbService UploadDbService { get; }

    string GetUserDir(string userId, string md5);
    string GetMd5Dir(string md5);

    string GetFilePath(string userId, string md5);

    bool IsSameFile(string filePath, string md5);

    PostBackFileInfo GetFileInfo(string bpkId, string userId, string fileMd5,
        long fileLength, string resourceId);

    /// <summary>
    /// This three-string overload locates a file by bpk id and resource id, unlike the user-and-md5
    /// GetFilePath above.
    /// </summary>
    string GetFilePath(string bpkId, string resourceId, string fileMd5);
}
