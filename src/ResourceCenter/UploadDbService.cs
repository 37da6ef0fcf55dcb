/*
 * Reads and writes both tables through one request-scoped context, and each write is saved within
 * its own call. AddAndUpdateResources and UpdateResourceRange log failures and return a failure
 * value. The other writes let exceptions reach the caller.
 */
using Server.Module.ReceiveService.Log;
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Interface;
using Server.Module.ResourceCenter.Tables;

namespace Server.Module.ResourceCenter;

public class UploadDbService : IUploadDbService
{
    private readonly ResourceCenterDbContext _context;

    public UploadDbService(ResourceCenterDbContext context) => _context = context;

    /// <summary>
    /// Batch upsert keyed by BpkId and ResourceId. New rows are added as sent, and existing rows
    /// take the incoming MD5 and Updated. If row b1/r1 holds MD5 X at path P and the incoming MD5
    /// is Y, then P joins the returned list and the path is cleared. A matching MD5 keeps the path.
    /// </summary>
    public async Task<Tuple<bool, List<string>>> AddAndUpdateResources(List<TblResourceTree> resourceTreeList)
    {
        try
        {
            var oldPaths = new List<string>();
            foreach (var resource in resourceTreeList)
            {
                // Find also returns entities already tracked, including rows added earlier in this
                // loop, so a repeated key updates that new row instead of adding a second one.
                var row = await _context.TblResourceTree.FindAsync(resource.BpkId, resource.ResourceId);
                if (row == null)
                {
                    _context.TblResourceTree.Add(resource);
                    continue;
                }

                if (row.ZipFileMd5 != resource.ZipFileMd5 && !string.IsNullOrEmpty(row.ZipFilePath))
                {
                    oldPaths.Add(row.ZipFilePath);
                    row.ZipFilePath = null;
                }

                row.ZipFileMd5 = resource.ZipFileMd5;
                row.Updated = resource.Updated;
            }

            // All rows are committed in one SaveChanges; on any exception the answer is (false,
            // null), not an empty list.
            await _context.SaveChangesAsync();
            return new Tuple<bool, List<string>>(true, oldPaths);
        }
        catch (Exception ex)
        {
            ReceiveServiceLog.Instance.Error($"AddAndUpdateResources异常, 错误信息：{ex}");
            return new Tuple<bool, List<string>>(false, null);
        }
    }

    public void Add(UploadFileInfo uploadInfo)
    {
        _context.UploadFileInfo.Add(uploadInfo);
        _context.SaveChanges();
    }

    public void Update(UploadFileInfo uploadInfo)
    {
        _context.UploadFileInfo.Update(uploadInfo);
        _context.SaveChanges();
    }

    public void Delete(string userId, string md5)
    {
        var row = _context.UploadFileInfo.Find(userId, md5);
        // A missing row makes Delete do nothing.
        if (row == null) return;
        _context.UploadFileInfo.Remove(row);
        _context.SaveChanges();
    }

    public List<TblResourceTree> GetResource(string resourceId) =>
        _context.TblResourceTree.Where(t => t.ResourceId == resourceId).ToList();

    public bool UpdateResourceRange(List<TblResourceTree> resources)
    {
        try
        {
            _context.TblResourceTree.UpdateRange(resources);
            _context.SaveChanges();
            return true;
        }
        catch (Exception ex)
        {
            ReceiveServiceLog.Instance.Error($"UpdateResourceRange异常, 错误信息：{ex}");
            return false;
        }
    }

    public void AddResource(TblResourceTree tblResource)
    {
        _context.TblResourceTree.Add(tblResource);
        _context.SaveChanges();
    }
}
