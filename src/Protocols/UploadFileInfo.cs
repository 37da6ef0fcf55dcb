/*
 * Progress row for one user's upload; IsUploadOk holds once the received bytes reach the declared
 * length, so 40,000 of 100,000 is not done.
 */
namespace Server.Module.ReceiveService.Protocols;

public class UploadFileInfo
{
    public string FilePath { get; set; }
    public long FileLength { get; set; }
    public string FileMD5 { get; set; }
    public string UserID { get; set; }
    public long UploadLength { get; set; }
    public string ResourceId { get; set; }
    public string BpkId { get; set; }
    public string RelativePath { get; set; }

    public bool IsUploadOk() => UploadLength >= FileLength;
}
