/*
 * Works out where uploads sit on disk and how much of each has arrived. Partial files go to
 * Temp/{md5}/{userId}/{md5}, one copy per user, and finished package files go to
 * Bpk/{bpkId}/{md5}. GetFileInfo checks the finished place first and then the partial one.
 */
using System.Security.Cryptography;
using Server.Module.ReceiveService.Interface;
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Interface;

namespace Server.Module.ReceiveService.Imp;

public class ReceiveProvider : IReceiveProvider
{
    private readonly IFileSystem _fileSystem;

    public ReceiveProvider(IUploadDbService uploadDbService, IFileSystem fileSystem)
    {
        UploadDbService = uploadDbService;
        _fileSystem = fileSystem;
    }

    public IUploadDbService UploadDbService { get; }

    public string GetUserDir(string userId, string md5) => Path.Combine(GetMd5Dir(md5), userId);

    public string GetMd5Dir(string md5) => _fileSystem.GetNormalFileDir(md5);

    public string GetFilePath(string userId, string md5) => Path.Combine(GetUserDir(userId, md5), md5);

    /// <summary>
    /// A missing file counts as different, and the hex digest is compared without regard to case.
    /// </summary>
    public bool IsSameFile(string filePath, string md5)
    {
        if (!File.Exists(filePath)) return false;
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(MD5.HashData(stream)).Equals(md5, StringComparison.OrdinalIgnoreCase);
    }

    public PostBackFileInfo GetFileInfo(string bpkId, string userId, string fileMd5, long fileLength, string resourceId)
    {
        // A finished package file answers the declared fileLength, not its size on disk; otherwise
        // a 40,000-byte partial file answers 40,000 and no file answers 0.
        if (File.Exists(GetFilePath(bpkId, resourceId, fileMd5))) return new PostBackFileInfo { FileOffset = fileLength };
        var filePath = GetFilePath(userId, fileMd5);
        return new PostBackFileInfo { FileOffset = File.Exists(filePath) ? new FileInfo(filePath).Length : 0 };
    }

    public string GetFilePath(string bpkId, string resourceId, string fileMd5) => Path.Combine(_fileSystem.GetBpkDir(bpkId), fileMd5);
}
