/*
 * Request and reply shapes for listing avatars: each Md5 and RelativePath pair is echoed back with
 * Exsit saying whether that file is held.
 */
namespace Server.Module.ReceiveService.Protocols;

public class AvatarsParam
{
    public List<AvatarEntity> Avatars { get; set; }
}

public class AvatarEntity
{
    public string Md5 { get; set; }
    public string RelativePath { get; set; }
}

public class AvatarsResult
{
    public List<AvatarResult> Avatars { get; set; }
}

public class AvatarResult
{
    public string Md5 { get; set; }
    public string RelativePath { get; set; }
    public bool Exsit { get; set; }
}
