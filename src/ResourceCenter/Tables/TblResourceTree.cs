/*
 * One package resource and the path and MD5 of its stored zip file.
 */
namespace Server.Module.ResourceCenter.Tables;

public class TblResourceTree
{
    public string BpkId { get; set; }
    public string ResourceId { get; set; }
    public string ZipFilePath { get; set; }
    public string ZipFileMd5 { get; set; }
    public DateTime Updated { get; set; }
}
