/*
 * Resume offsets sent back to clients, either singly or as a list tagged with each resource's MD5
 * and id.
 */
namespace Server.Module.ReceiveService.Protocols;

public class PostBackFileInfo
{
    public long FileOffset { get; set; }
}

public class PostBackFileInfos
{
    public List<PostResourceEntity> ResourceList { get; set; } = new();
}

public class PostResourceEntity
{
    public string FileMd5 { get; set; }
    public string ResourceId { get; set; }
    public long FileOffset { get; set; }
}
