/*
 * Declares ASP.NET Core actions for uploading attachments and listing user avatars, each returning
 * an IActionResult.
 */
using Server.Module.ReceiveService.Protocols;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using PC.Framework.Core;

namespace Server.Module.ReceiveService.Interface;

public interface IUploadFile
{
    /// <summary>
    /// 上传附件
    /// </summary>
    /// <param name="controllerBase"></param>
    /// <returns></returns>
    Task<IActionResult> UploadFile(ControllerBase controllerBase);

    /// <summary>
    /// This variant of UploadFile also receives server settings through IOptionsMonitor, so an
    /// implementation can read the current ServerSetting values.
    /// </summary>
    Task<IActionResult> UploadFileEx(ControllerBase controllerBase,
        IOptionsMonitor<ServerSetting> optionsMonitor);

    /// <summary>
    /// 获取用户头像
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    IActionResult ListAvatar(AvatarsParam param);
}
