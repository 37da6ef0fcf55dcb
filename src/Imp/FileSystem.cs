/*
 * Maps the configured StorageRoot onto three folders: Upload for plain files, Bpk for package
 * files and Temp for partial uploads keyed by MD5. Upload and Bpk are created at construction, but
 * Temp subfolders are not created here.
 */
using Server.Module.ReceiveService.Interface;

namespace Server.Module.ReceiveService.Imp;

public class FileSystem : IFileSystem
{
    private readonly string _tempDir;

    public FileSystem(IConfiguration configuration)
    {
        var root = Path.GetFullPath(configuration["StorageRoot"]);
        UploadDir = Directory.CreateDirectory(Path.Combine(root, "Upload")).FullName;
        BpkDir = Directory.CreateDirectory(Path.Combine(root, "Bpk")).FullName;
        _tempDir = Path.Combine(root, "Temp");
    }

    public string UploadDir { get; }

    public string BpkDir { get; }

    public string GetNormalFileDir(string md5) => Path.Combine(_tempDir, md5);

    public string GetNormalFilePath(string relativePath)
    {
        var path = Path.Combine(UploadDir, relativePath);
        // Creates any subfolders the relative path names, so avatars/u1.png creates
        // Upload/avatars.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    public string GetBpkDir(string bpkId) => Directory.CreateDirectory(Path.Combine(BpkDir, bpkId)).FullName;
}
