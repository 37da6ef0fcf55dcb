/*
 * Exposes the upload service over HTTP, and every action is a POST whose work and result come from
 * IUpload. The JSON actions bind the request body to a protocol model. The three file-upload
 * actions bind nothing and pass the controller itself, so the service reads the multipart request
 * directly. UploadFileEx also gets the live ServerSetting monitor.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using PC.Framework.Core;
using Server.Module.ReceiveService.Interface;
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Tables;

namespace Server.Module.ReceiveService.Controllers;

/// <summary>
/// The method name is the last URL segment, so renaming an action changes its address, for example
/// api/Upload/UploadBpkChildFile.
/// </summary>
[Route("api/[controller]/[action]")]
public class UploadController : ControllerBase
{
    private readonly IUpload _upload;
    private readonly IOptionsMonitor<ServerSetting> _serverSetting;

    public UploadController(IUpload upload, IOptionsMonitor<ServerSetting> serverSetting)
    {
        _upload = upload;
        _serverSetting = serverSetting;
    }

    [HttpPost]
    public IActionResult GetFileInfo([FromBody] UploadEntity paramEntity) => _upload.GetFileInfo(paramEntity);

    [HttpPost]
    public IActionResult ListFileInfo([FromBody] UploadListEntity paramEntity) => _upload.ListFileInfo(paramEntity);

    [HttpPost]
    public Task<IActionResult> UploadBpkInfo([FromBody] List<TblResourceTree> resourceTreeList) => _upload.UploadBpkInfo(resourceTreeList);

    [HttpPost]
    public Task<IActionResult> UploadBpkChildFile() => _upload.UploadBpkChildFile(this);

    [HttpPost]
    public Task<IActionResult> UploadFile() => _upload.UploadFile(this);

    [HttpPost]
    public Task<IActionResult> UploadFileEx() => _upload.UploadFileEx(this, _serverSetting);

    [HttpPost]
    public IActionResult ListAvatar([FromBody] AvatarsParam param) => _upload.ListAvatar(param);

    [HttpPost]
    public IActionResult SaveIcpk([FromBody] TblResourceTree tblResource)
    {
        _upload.SaveIcpk(tblResource);
        return Result.Ok();
    }
}
