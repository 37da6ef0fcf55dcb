/*
 * Combines the bpk and file upload contracts and adds sealing and resource-tree saving.
 */
namespace Server.Module.ReceiveService.Interface;

public interface IUpload : IUploadBpk, IUploadFile
{
    void DataSealing();
    void SaveIcpk(ResourceCenter.Tables.TblResourceTree tblResource);
}
