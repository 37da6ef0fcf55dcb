/*
 * Declares directory and path lookups keyed by md5, bpk id or relative path.
 */
namespace Server.Module.ReceiveService.Interface;

public interface IFileSystem
{
    string GetNormalFileDir(string md5);

    string GetNormalFilePath(string relativePath);

    string UploadDir { get; }
    string BpkDir { get; }
    string GetBpkDir(string bpkId);
}
