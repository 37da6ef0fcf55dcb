/*
 * Persistence for package resource rows and upload-progress rows; AddAndUpdateResources returns a
 * success flag plus the stored file paths its changes made obsolete.
 */
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Tables;

namespace Server.Module.ResourceCenter.Interface;

public interface IUploadDbService
{
    Task<Tuple<bool, List<string>>> AddAndUpdateResources(List<TblResourceTree> resourceTreeList);

    void Add(UploadFileInfo uploadInfo);

    void Update(UploadFileInfo uploadInfo);

    void Delete(string userId, string md5);

    List<TblResourceTree> GetResource(string resourceId);

    bool UpdateResourceRange(List<TblResourceTree> resources);

    void AddResource(TblResourceTree tblResource);
}
