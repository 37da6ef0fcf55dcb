/*
 * Declares ASP.NET Core actions for bpk uploads: querying one or many file infos, submitting a
 * resource-tree list, and receiving child files with the calling controller passed in.
 */
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Tables;
using Microsoft.AspNetCore.Mvc;

namespace Server.Module.ReceiveService.Interface;

public interface IUploadBpk
{
    IActionResult GetFileInfo(UploadEntity paramEntity);

    IActionResult ListFileInfo(UploadListEntity paramEntity);

    Task<IActionResult> UploadBpkInfo(List<TblResourceTree> resourceTreeList);

    Task<IActionResult> UploadBpkChildFile(ControllerBase controllerBase);
}
