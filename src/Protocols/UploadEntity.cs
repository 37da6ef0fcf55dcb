/*
 * Request bodies that name a file in a package by user, MD5 and length; in the list form, BpkId
 * and UserId apply to every listed resource.
 */
namespace Server.Module.ReceiveService.Protocols;

public class UploadEntity
{
    public string BpkId { get; set; }
    public string UserId { get; set; }
    public string FileMd5 { get; set; }
    public long FileLength { get; set; }
    public string ResourceId { get; set; }
    public string RelativePath { get; set; }
}

public class UploadListEntity
{
    public string BpkId { get; set; }
    public string UserId { get; set; }
    public List<ResourceEntity> ResourceList { get; set; }
}

public class ResourceEntity
{
    public string FileMd5 { get; set; }
    public string ResourceId { get; set; }
    public long FileLength { get; set; }
}
