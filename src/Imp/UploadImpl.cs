/*
 * Serves upload endpoints that report how many bytes of a file the server already holds, store
 * resource-tree records, and stream multipart file sections to disk, checking each finished file
 * against the MD5 the client sent. Each multipart handler reads a "param" form field as JSON and
 * hands the following file section to a Do* method. That method builds _uploadInfo, writes the
 * bytes with WriteBytes or WriteBytesAsync, verifies the MD5, copies the file to its final place
 * and deletes the files under the MD5's directory. Bpk child files resume from the offset the
 * provider returns and keep a resume record through CureUploadDb, while avatar and plain files are
 * always written from the start. Per-upload state lives in instance fields shared by these
 * methods, so overlapping calls on one instance would overwrite each other's state, and every
 * multipart handler ends with DataSealing.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using PC.Framework.Core;
using PC.Framework.Core.Extensions;
using PC.Framework.Core.Utils;
using Server.Module.ReceiveService.Interface;
using Server.Module.ReceiveService.Log;
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Tables;

#endregion

namespace Server.Module.ReceiveService.Imp
{
    public class UploadImpl : IUpload, IUploadBpk, IUploadFile
    {
        /// <summary>
        /// Source of stored offsets, storage paths, MD5 checks and the UploadDbService used for all
        /// database writes.
        /// </summary>
        private readonly IReceiveProvider _provider;
        /// <summary>
        /// Resolves target locations: per-Bpk directories, the shared BpkDir, UploadDir and disk
        /// paths for relative avatar paths.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// True when the provider reported offset 0 for the current upload. WriteBytes then creates
        /// or truncates the file instead of appending, and CureUploadDb adds a resume record
        /// instead of updating or deleting one.
        /// </summary>
        private bool _isNewFile;
        /// <summary>
        /// Set when writing or a handler throws. WriteBytes then leaves _fileStream open so
        /// DataSealing can read its length and save the partial progress.
        /// </summary>
        private bool _isException;
        /// <summary>
        /// Target file opened by WriteBytes; kept as a field so DataSealing can close it at the end
        /// of the request.
        /// </summary>
        private FileStream _fileStream;
        /// <summary>
        /// Metadata of the upload in progress: path, expected length, MD5, owner, bytes written so
        /// far and the Bpk or relative-path target. It is built by GetUploadInfo or a Do* method
        /// before writing, read by the copy and database steps, and cleared by DataSealing.
        /// </summary>
        private UploadFileInfo _uploadInfo;
        /// <summary>
        /// Decides whether DataSealing also calls CureDbBpk after an exception; only
        /// UploadBpkChildFile sets it to true.
        /// </summary>
        private bool _isBpk;
        /// <summary>
        /// Extension, dot included, of the file section in UploadFileEx; it names the copy in
        /// UploadDir and ends the returned URI.
        /// </summary>
        private string _extension;
        /// <summary>
        /// Returns the provider's file info for one file, whose FileOffset tells the client how
        /// many bytes are already stored so it can resume from there. Both bad input and exceptions
        /// become BadRequest carrying the message.
        /// </summary>
        public IActionResult GetFileInfo(UploadEntity paramEntity)
        {
            try
            {
                // Validate requires a non-null entity, a non-empty UserId and FileMd5, and a
                // FileLength above 0.
                if (!Validate(paramEntity, out var errMsg))
                {
                    ReceiveServiceLog.Instance.Error("GetFileInfo异常, 错误信息：" + errMsg);
                    return Result.BadRequest(errMsg);
                }

                ReceiveServiceLog.Instance.Debug($"【GetFileInfo】【输入】：{JsonConvert.SerializeObject(paramEntity, Formatting.Indented)}");
                var result = _provider.GetFileInfo(paramEntity.BpkId, paramEntity.UserId, paramEntity.FileMd5, paramEntity.FileLength, paramEntity.ResourceId);
                ReceiveServiceLog.Instance.Debug($"【GetFileInfo】【输出】：{JsonConvert.SerializeObject(result, Formatting.Indented)}");
                return Result.Ok("", result);
            }
            catch (Exception ex)
            {
                ReceiveServiceLog.Instance.Error($"GetFileInfo异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Batch form of GetFileInfo: one provider lookup per resource, returning only MD5,
        /// ResourceId and FileOffset for each entry, in input order. Unlike GetFileInfo, it does
        /// not check each entry's MD5 or length before the lookup.
        /// </summary>
        public IActionResult ListFileInfo(UploadListEntity paramEntity)
        {
            try
            {
                // A null entity, a null list or an empty UserId is rejected; an empty list is
                // allowed and answered below.
                if (paramEntity?.ResourceList == null || string.IsNullOrEmpty(paramEntity.UserId))
                {
                    var msg = "【ListFileInfo】协议参数不正确.";
                    ReceiveServiceLog.Instance.Error("GetFileInfos异常, 错误信息：" + msg);
                    return Result.BadRequest(msg);
                }

                ReceiveServiceLog.Instance.Debug($"【ListFileInfo】【输入】：{JsonConvert.SerializeObject(paramEntity, Formatting.Indented)}");
                var result = new PostBackFileInfos();
                // An empty list gets an Ok result with an empty ResourceList rather than an error.
                if (paramEntity.ResourceList.Count <= 0)
                {
                    ReceiveServiceLog.Instance.Debug("ListFileInfo, ResourceList为空");
                    return Result.Ok(result);
                }

                foreach (var resourceEntity in paramEntity.ResourceList)
                {
                    var postResourceEntity = new PostResourceEntity { FileMd5 = resourceEntity.FileMd5, ResourceId = resourceEntity.ResourceId };
                    // BpkId and UserId come from the outer entity and are shared by every entry.
                    var fileInfo = _provider.GetFileInfo(paramEntity.BpkId, paramEntity.UserId, resourceEntity.FileMd5, resourceEntity.FileLength, resourceEntity.ResourceId);
                    postResourceEntity.FileOffset = fileInfo.FileOffset;
                    result.ResourceList.Add(postResourceEntity);
                }

                ReceiveServiceLog.Instance.Debug($"【ListFileInfo】【输出】：{JsonConvert.SerializeObject(result, Formatting.Indented)}");
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                ReceiveServiceLog.Instance.Error($"ListFileInfo异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Stores resource-tree records through DoResourceTreeJson; a null or empty list counts as
        /// success.
        /// </summary>
        public async Task<IActionResult> UploadBpkInfo(List<TblResourceTree> resourceTreeList)
        {
            try
            {
                var result = await DoResourceTreeJson(resourceTreeList);
                if (!result.Item1)
                {
                    ReceiveServiceLog.Instance.Error("DoResourceTreeJson 异常,错误信息：" + result.Item2);
                    return Result.BadRequest("DoResourceTreeJson 异常,错误信息：" + result.Item2);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                _isException = true;
                ReceiveServiceLog.Instance.Error($"UploadBPKInfo 异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Reads a multipart body section by section. A form field named "param" holds the JSON
        /// upload parameters, and a file section named "resource" is written using the param read
        /// so far, so the param field must come before the file in the body. File sections with
        /// other names are skipped, and the first failing file stops the loop with BadRequest.
        /// </summary>
        public async Task<IActionResult> UploadBpkChildFile(ControllerBase controllerBase)
        {
            try
            {
                if (!MultipartRequestHelper.IsMultipartContentType(controllerBase.Request.ContentType)) return controllerBase.BadRequest("请使用MultipartContent进行请求");
                var formOptions = new FormOptions();
                // The boundary is taken from the Content-Type header and limited to the default
                // FormOptions boundary length.
                var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(controllerBase.Request.ContentType), formOptions.MultipartBoundaryLengthLimit);
                var reader = new MultipartReader(boundary, controllerBase.HttpContext.Request.Body);
                var section = await reader.ReadNextSectionAsync();
                var param = string.Empty;
                // Marks this request as a Bpk upload so DataSealing saves partial progress after
                // an exception.
                _isBpk = true;
                while (section != null)
                {
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            if ("resource".Equals(contentDisposition.Name.Value))
                            {
                                // If no param field came before this file, param is still empty
                                // and ValidateParam fails with an error message.
                                if (!DoUploadBpkChildFile(section.Body, param, out var errMsg))
                                {
                                    ReceiveServiceLog.Instance.Error("UploadBpkChildFile异常, 错误信息：" + errMsg);
                                    return Result.BadRequest(errMsg);
                                }

                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                            if ("param".Equals(contentDisposition.Name.Value))
                                param = await GetPostParam(section.Body);
                    }

                    section = await reader.ReadNextSectionAsync();
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                // Marks the failure so DataSealing in the finally block records the bytes already
                // on disk.
                _isException = true;
                ReceiveServiceLog.Instance.Error($"UploadBpkChildFile异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns, to close the file stream and
                // clear per-upload state; after an exception it first saves how many bytes reached
                // disk.
                DataSealing();
            }
        }

        /// <summary>
        /// Runs one resumable Bpk file upload: parse and check param, look up how much is already
        /// stored, append the rest of the body, and verify the MD5 of the whole file. It then
        /// updates resource and resume records and deletes the files under the MD5's directory.
        /// Returns false with errMsg on any failed check; exceptions pass through to
        /// UploadBpkChildFile.
        /// </summary>
        private bool DoUploadBpkChildFile(Stream body, string param, out string errMsg)
        {
            UploadEntity paramEntity = null;
            var operationResult = false;

            try
            {
                if (!ValidateParam(param, out paramEntity, out errMsg)) return false;
                ReceiveServiceLog.Instance.Debug($"【UploadBpkChildFile】【输入】：{JsonConvert.SerializeObject(paramEntity, Formatting.Indented)}");
                if (!GetUploadInfo(paramEntity, out errMsg)) return false;
                if (!WriteBytes(body, paramEntity.FileLength, out errMsg)) return false;

                // The MD5 is taken over the whole file on disk, including bytes from earlier
                // attempts, so a resume that joined wrong bytes fails here.
                if (!_provider.IsSameFile(_uploadInfo.FilePath, paramEntity.FileMd5))
                {
                    errMsg = "文件上传完成的Md5与param中的Md5不一致，请重新上传";
                    return false;
                }

                // Runs only after the MD5 matches, so resource records are pointed only at
                // verified files.
                if (!CureDbBpk(out errMsg)) return false;
                DeleteFiles(paramEntity.FileMd5);
                operationResult = true;
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Receives the parsed entity, null if parsing failed, and whether every step
                // succeeded.
                DoBuriedPoint(paramEntity, operationResult);
            }
        }

        /// <summary>
        /// Builds _uploadInfo from the request and the provider's stored offset, which decides
        /// whether the file counts as new. It either returns true or throws.
        /// </summary>
        private bool GetUploadInfo(UploadEntity paramEntity, out string errMsg)
        {
            errMsg = string.Empty;

            try
            {
                var result = _provider.GetFileInfo(paramEntity.BpkId, paramEntity.UserId, paramEntity.FileMd5, paramEntity.FileLength, paramEntity.ResourceId);

                _uploadInfo = new UploadFileInfo
                {
                    FilePath = _provider.GetFilePath(paramEntity.UserId, paramEntity.FileMd5),
                    FileLength = paramEntity.FileLength,
                    FileMD5 = paramEntity.FileMd5,
                    UserID = paramEntity.UserId,
                    UploadLength = result.FileOffset,
                    ResourceId = paramEntity.ResourceId,
                    BpkId = paramEntity.BpkId
                };

                // Example: offset 0 makes a new file, written from scratch; offset 65536 makes
                // WriteBytes open the existing file for append, so the body should carry the bytes
                // from 65536 on.
                _isNewFile = result.FileOffset == 0;
            }
            catch
            {
                throw;
            }

            return true;
        }

        /// <summary>
        /// Reads a whole multipart section into memory and returns it as a string, decoded with
        /// StreamReader's default UTF-8 handling.
        /// </summary>
        private async Task<string> GetPostParam(Stream body)
        {
            using var stream = new MemoryStream();
            await body.CopyToAsync(stream);
            // Rewinds after the copy so the reader starts at the first byte.
            stream.Position = 0;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Passes the tree to AddAndUpdateResources and deletes each file path it returns. Returns
        /// (true, "") on success or for an empty tree, and (false, message) when the database step
        /// fails; a failed delete is only logged and does not change the result.
        /// </summary>
        private async Task<Tuple<bool, string>> DoResourceTreeJson(List<TblResourceTree> resourceTree)
        {
            if (resourceTree == null || resourceTree.Count <= 0)
            {
                ReceiveServiceLog.Instance.Debug("DoResourceTreeJson-> 上传备课包信息为空");
                return new Tuple<bool, string>(true, string.Empty);
            }

            ReceiveServiceLog.Instance.Debug($"【UploadBpkInfo】【输入】：{JsonConvert.SerializeObject(resourceTree, Formatting.Indented)}");
            // Item1 reports whether the records were stored; Item2 lists old resource file paths
            // to remove.
            var result = await _provider.UploadDbService.AddAndUpdateResources(resourceTree);
            if (!result.Item1) return new Tuple<bool, string>(false, "备课包信息入库失败");

            if (result.Item2?.Count > 0)
            {
                ReceiveServiceLog.Instance.Debug($"【需删除的旧资源】：{JsonConvert.SerializeObject(result.Item2, Formatting.Indented)}");
                foreach (var path in result.Item2)
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        ReceiveServiceLog.Instance.Error($"DoResourceTreeJson删除旧资源异常, 错误信息：{ex}");
                    }
            }

            return new Tuple<bool, string>(true, string.Empty);
        }

        /// <summary>
        /// Keeps the resume record in step with _uploadInfo. A new file that is still incomplete
        /// gets a record added; an existing record is deleted once the file is complete and updated
        /// with the new length otherwise. A new file finished in one request never needs a record,
        /// so nothing happens. Errors are logged and not returned.
        /// </summary>
        private void CureUploadDb()
        {
            try
            {
                if (_isNewFile)
                {
                    if (!_uploadInfo.IsUploadOk())
                        _provider.UploadDbService.Add(_uploadInfo);
                }
                else
                {
                    if (_uploadInfo.IsUploadOk())
                        _provider.UploadDbService.Delete(_uploadInfo.UserID, _uploadInfo.FileMD5);
                    else
                        _provider.UploadDbService.Update(_uploadInfo);
                }
            }
            catch (Exception e)
            {
                ReceiveServiceLog.Instance.Error($"断点续传CureUploadDb异常, 错误信息：{e}");
            }
        }

        /// <summary>
        /// Updates the Bpk resource records first and the resume record only after that succeeds,
        /// so a failed resource update leaves the resume record unchanged.
        /// </summary>
        private bool CureDbBpk(out string errMsg)
        {
            if (DoBpkResource(_uploadInfo, out errMsg))
            {
                CureUploadDb();
                return true;
            }

            return false;
        }

        /// <summary>
        /// For a finished upload, copies the file into the directory of each Bpk that owns the
        /// resource, named by MD5, and points each resource's ZipFilePath and ZipFileMd5 at that
        /// copy. Returns true with nothing done while IsUploadOk reports the file incomplete.
        /// Exceptions become false with the exception text in errMsg.
        /// </summary>
        private bool DoBpkResource(UploadFileInfo uploadInfo, out string errMsg)
        {
            errMsg = null;

            try
            {
                if (!uploadInfo.IsUploadOk()) return true;
                var resources = _provider.UploadDbService.GetResource(uploadInfo.ResourceId);
                if (resources != null)
                {
                    foreach (var resource in resources)
                    {
                        // Example: two resources in different Bpks give two zip paths, one per Bpk
                        // directory, each ending in the same MD5.
                        var zipPath = Path.Combine(_fileSystem.GetBpkDir(resource.BpkId), uploadInfo.FileMD5);
                        // An existing copy is kept as it is; the record is still updated to point
                        // at it.
                        if (!File.Exists(zipPath))
                        {
                            File.Copy(uploadInfo.FilePath, zipPath, true);
                            var bpkPath = Path.Combine(_fileSystem.BpkDir, uploadInfo.FileMD5);
                            // A second copy under the shared BpkDir, made only when the per-Bpk
                            // copy was missing and no shared copy exists yet.
                            if (!File.Exists(bpkPath)) File.Copy(uploadInfo.FilePath, bpkPath, true);
                        }
                        resource.Updated = DateTime.Now;
                        resource.ZipFilePath = zipPath;
                        resource.ZipFileMd5 = uploadInfo.FileMD5;
                    }
                }

                // Saves all changed resources in one call; a false result is logged and fails the
                // upload.
                if (!_provider.UploadDbService.UpdateResourceRange(resources))
                {
                    errMsg = "DoBpkResource:: UpdateResource更新备课包数据失败.";
                    ReceiveServiceLog.Instance.Error(errMsg);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                errMsg = $" 备课包资源操作失败,错误:{e}.";
                return false;
            }
        }

        public UploadImpl(IReceiveProvider provider, IFileSystem fileSystem)
        {
            _provider = provider;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Ends a request. After an exception, with the stream still writable and an upload under
        /// way, it records the bytes on disk as UploadLength and, for Bpk uploads, saves that
        /// through CureDbBpk so a later GetFileInfo can resume from there. It then closes the
        /// stream and clears the stream, the upload info and the new-file flag.
        /// </summary>
        public void DataSealing()
        {
            // CanWrite is false once WriteBytes has closed the stream, which it does on every exit
            // without an exception, so this branch covers only uploads interrupted by an
            // exception.
            if (_isException && _fileStream != null && _fileStream.CanWrite && _uploadInfo != null)
            {
                // Example: with 100000 bytes expected and 40000 on disk, UploadLength becomes
                // 40000 and CureDbBpk passes that value on to the resume record.
                _uploadInfo.UploadLength = _fileStream.Length;
                if (_isBpk && !CureDbBpk(out var errMsg)) ReceiveServiceLog.Instance.Error("文件上传异常,在对异常的数据进行封口操作时失败, 错误信息：" + errMsg);
            }

            _fileStream?.Close();
            _fileStream?.Dispose();
            _uploadInfo = null;
            _isNewFile = false;
            _fileStream = null;
        }

        /// <summary>
        /// Adds one resource-tree record directly, with no checks.
        /// </summary>
        public void SaveIcpk(TblResourceTree tblResource) => _provider.UploadDbService.AddResource(tblResource);

        /// <summary>
        /// Checks the entity for null and its fields through CheckParam; errMsg carries the first
        /// failure.
        /// </summary>
        private bool Validate(UploadEntity paramEntity, out string errMsg)
        {
            errMsg = string.Empty;

            if (paramEntity == null)
            {
                errMsg = "参数不能为空.";
                return false;
            }

            if (!CheckParam(paramEntity.UserId, paramEntity.FileMd5, paramEntity.FileLength, out errMsg))
            {
                Result.BadRequest(errMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks userId, fileMd5 and fileLength in that order; only the first failing one is
        /// reported.
        /// </summary>
        private bool CheckParam(string userId, string fileMd5, long fileLength, out string errMsg)
        {
            errMsg = string.Empty;
            if (userId.IsNullOrEmpty())
            {
                errMsg = "参数userId不能为NULL或空.";
                return false;
            }

            if (fileMd5.IsNullOrEmpty())
            {
                errMsg = "参数fileMd5不能为NULL或空.";
                return false;
            }

            if (fileLength <= 0)
            {
                errMsg = "参数fileLength值不能小于或等于0.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns the "param" JSON into an UploadEntity and runs Validate on it. An empty string
        /// fails before parsing, malformed JSON gives a fixed message, and the JSON literal null
        /// yields a null entity that Validate rejects.
        /// </summary>
        private bool ValidateParam(string param, out UploadEntity paramEntity, out string errMsg)
        {
            errMsg = string.Empty;
            paramEntity = null;

            if (string.IsNullOrEmpty(param))
            {
                errMsg = "参数param不能为NULL或空.";
                return false;
            }

            try
            {
                paramEntity = JsonConvert.DeserializeObject<UploadEntity>(param);
            }
            catch
            {
                errMsg = "序列化失败";
                return false;
            }

            return Validate(paramEntity, out errMsg);
        }

        /// <summary>
        /// Writes body bytes to _uploadInfo.FilePath in reads of up to 32 KB until the file holds
        /// exactly fileLength bytes. New files are created or truncated, while resumed files are
        /// opened for append, so the body must carry only the bytes after the stored offset.
        /// Returns false when the file would exceed fileLength, when the body ends early, or when
        /// the file cannot be opened for append.
        /// </summary>
        private bool WriteBytes(Stream body, long fileLength, out string errMsg)
        {
            errMsg = string.Empty;
            var bytes = new byte[32 * 1024];

            try
            {
                var directory = Path.GetDirectoryName(_uploadInfo.FilePath);
                // Creates the directory first because FileStream does not create missing folders.
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                if (_isNewFile)
                    _fileStream = new FileStream(_uploadInfo.FilePath, FileMode.Create, FileAccess.ReadWrite);
                else
                    try
                    {
                        // The provider reported an offset but the file is gone, so it is written
                        // again from zero and the loop reads the whole length from the body.
                        if (!File.Exists(_uploadInfo.FilePath))
                            _fileStream = new FileStream(_uploadInfo.FilePath, FileMode.Create, FileAccess.ReadWrite);
                        else
                            _fileStream = new FileStream(_uploadInfo.FilePath, FileMode.Append, FileAccess.Write);
                    }
                    catch (IOException)
                    {
                        // An IOException while opening is reported as the same file being written
                        // by another request.
                        errMsg = "文件正在被写入,请避免重复相同的操作,请稍后尝试.";
                        return false;
                    }

                // The loop compares the length on disk, not the bytes read, so a resumed file
                // counts its earlier bytes. Example: fileLength 100000 with 65536 stored needs
                // 34464 more bytes, for instance one read of 32768 and then one of 1696.
                while (_fileStream.Length != fileLength)
                {
                    // A read that runs past fileLength is written first and caught at the top of
                    // the next pass.
                    if (_fileStream.Length > fileLength)
                    {
                        errMsg = "文件长度大于总的传输长度,请检查数据后重试.";
                        return false;
                    }

                    var count = body.Read(bytes, 0, bytes.Length);
                    if (count <= 0)
                    {
                        errMsg = "文件数据不完整,请检查数据后重试.";
                        return false;
                    }

                    _fileStream.Write(bytes, 0, count);
                }

                // Reached only when the length on disk matches fileLength exactly.
                _uploadInfo.UploadLength = fileLength;
                return true;
            }
            catch
            {
                // Leaves the stream open so DataSealing can read how much was written.
                _isException = true;
                throw;
            }
            finally
            {
                // On normal and error-message exits the file is closed and flushed here, before
                // the caller computes its MD5.
                if (!_isException)
                {
                    _fileStream?.Close();
                    _fileStream?.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the whole body to a fresh file, truncating any existing one, in reads of up to
        /// 256 KB through a 64 KB asynchronous file buffer. There is no resume and no length check:
        /// UploadLength is set to the expected length, and the caller's MD5 check decides whether
        /// the bytes are right. Returns an empty string on success; exceptions pass through.
        /// </summary>
        private async Task<string> WriteBytesAsync(Stream body, long fileLength)
        {
            var errMsg = string.Empty;
            var bytes = new byte[256 * 1024];

            try
            {
                var directory = Path.GetDirectoryName(_uploadInfo.FilePath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                await using var fileStream = File.Create(_uploadInfo.FilePath, 64 * 1024, FileOptions.Asynchronous);
                var count = 0;
                while ((count = await body.ReadAsync(bytes, 0, bytes.Length)) > 0)
                    await fileStream.WriteAsync(bytes, 0, count);
                _uploadInfo.UploadLength = fileLength;
                return errMsg;
            }
            catch
            {
                throw;
            }
            finally
            {
                _fileStream?.Close();
                _fileStream?.Dispose();
            }
        }

        /// <summary>
        /// Deletes every file under the provider's directory for this MD5, subfolders included, and
        /// leaves the folders. A missing directory is no error, and a failed delete is only logged,
        /// so the upload still succeeds.
        /// </summary>
        private void DeleteFiles(string fileMd5)
        {
            var directory = _provider.GetMd5Dir(fileMd5);
            if (!Directory.Exists(directory)) return;
            foreach (var filePath in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                if (File.Exists(filePath))
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        ReceiveServiceLog.Instance.Error($"文件上传成功后删除冗余文件错误:{ex}");
                    }
        }

        private void DoBuriedPoint(UploadEntity paramEntity, bool result)
        {
        }

        /// <summary>
        /// For each avatar, reports Exsit true only when its relative path stays inside storage,
        /// the file exists and its MD5 matches. Results keep the input order and echo Md5 and
        /// RelativePath.
        /// </summary>
        public IActionResult ListAvatar(AvatarsParam param)
        {
            try
            {
                if (param == null || param.Avatars == null)
                {
                    var msg = "【ListAvatar】协议参数不正确.";
                    ReceiveServiceLog.Instance.Error("ListAvatar异常, 错误信息：" + msg);
                    return Result.BadRequest(msg);
                }

                ReceiveServiceLog.Instance.Debug($"【ListAvatar】【输入】：{JsonConvert.SerializeObject(param, Formatting.Indented)}");
                var result = new AvatarsResult { Avatars = new List<AvatarResult>() };
                if (param.Avatars.Count <= 0)
                {
                    ReceiveServiceLog.Instance.Debug("【ListAvatar】, Avatars为空");
                    return Result.Ok(result);
                }

                foreach (var avatar in param.Avatars)
                {
                    var avatarResult = new AvatarResult
                    {
                        Md5 = avatar.Md5,
                        RelativePath = avatar.RelativePath
                    };

                    // Paths that are rooted, contain a colon or have a ".." part are reported as
                    // missing without touching the disk.
                    if (!IsInnerRelativePath(avatar.RelativePath))
                    {
                        avatarResult.Exsit = false;
                        result.Avatars.Add(avatarResult);
                        continue;
                    }

                    var filePath = _fileSystem.GetNormalFilePath(avatar.RelativePath);
                    if (!File.Exists(filePath))
                    {
                        avatarResult.Exsit = false;
                    }
                    else
                    {
                        // The stored file is hashed again on every call, so a changed file on disk
                        // reads as missing.
                        avatarResult.Exsit = _provider.IsSameFile(filePath, avatar.Md5);
                    }

                    result.Avatars.Add(avatarResult);
                }

                ReceiveServiceLog.Instance.Debug($"【ListAvatar】【输出】：{JsonConvert.SerializeObject(result, Formatting.Indented)}");
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                ReceiveServiceLog.Instance.Error($"ListAvatar异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Same multipart loop as UploadBpkChildFile, except that every file section, whatever its
        /// name, goes to DoAvatarFileAsync with the param read so far. _isBpk is false, so
        /// DataSealing writes no Bpk records.
        /// </summary>
        public async Task<IActionResult> UploadFile(ControllerBase controllerBase)
        {
            try
            {
                if (!MultipartRequestHelper.IsMultipartContentType(controllerBase.Request.ContentType)) return controllerBase.BadRequest("请使用MultipartContent进行请求");
                var formOptions = new FormOptions();
                var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(controllerBase.Request.ContentType), formOptions.MultipartBoundaryLengthLimit);
                var reader = new MultipartReader(boundary, controllerBase.HttpContext.Request.Body);
                var section = await reader.ReadNextSectionAsync();
                var param = string.Empty;
                _isBpk = false;
                while (section != null)
                {
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            var errMsg = await DoAvatarFileAsync(section.Body, param);
                            if (!errMsg.IsNullOrEmpty())
                            {
                                ReceiveServiceLog.Instance.Error("UploadFile异常, 错误信息：" + errMsg);
                                return Result.BadRequest(errMsg);
                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                            if ("param".Equals(contentDisposition.Name.Value))
                                param = await GetPostParam(section.Body);
                    }

                    section = await reader.ReadNextSectionAsync();
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                // Marks the failure for DataSealing, which then closes the stream without saving
                // Bpk records.
                _isException = true;
                ReceiveServiceLog.Instance.Error($"UploadFile异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
            finally
            {
                DataSealing();
            }
        }

        /// <summary>
        /// Multipart upload of plain files: each file section needs a file name with an extension
        /// and is stored by DoNormalFile. On success it returns a URI built from the configured
        /// HTTP IP and port, the MD5 and the extension.
        /// </summary>
        public async Task<IActionResult> UploadFileEx(ControllerBase controllerBase, IOptionsMonitor<ServerSetting> optionsMonitor)
        {
            try
            {
                if (!MultipartRequestHelper.IsMultipartContentType(controllerBase.Request.ContentType)) return controllerBase.BadRequest("请使用MultipartContent进行请求");
                var formOptions = new FormOptions();
                var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(controllerBase.Request.ContentType), formOptions.MultipartBoundaryLengthLimit);
                var reader = new MultipartReader(boundary, controllerBase.HttpContext.Request.Body);
                var section = await reader.ReadNextSectionAsync();
                var param = string.Empty;
                _isBpk = false;
                while (section != null)
                {
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            var extension = Path.GetExtension(contentDisposition.FileName.Value);
                            // Path.GetExtension keeps the dot, giving ".png" for "a.png" and an
                            // empty string for "a", which is rejected here.
                            if (string.IsNullOrEmpty(extension) || !extension.Contains(".")) return Result.BadRequest("文件名格式不正确");
                            _extension = extension;
                            if (!DoNormalFile(section.Body, param, out var errMsg))
                            {
                                ReceiveServiceLog.Instance.Error("UploadFileEx异常, 错误信息：" + errMsg);
                                return Result.BadRequest(errMsg);
                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                            if ("param".Equals(contentDisposition.Name.Value))
                                param = await GetPostParam(section.Body);
                    }

                    section = await reader.ReadNextSectionAsync();

                }

                // Settings are read only after every section has been stored.
                if (optionsMonitor == null) return Result.BadRequest("配置服务错误");
                var serverSetting = optionsMonitor.CurrentValue;
                if (serverSetting == null) return Result.BadRequest("配置获取错误");
                return Result.Ok(new
                {
                    Uri = $"http://{serverSetting.Http.Ip}:{serverSetting.Http.Port}/{_uploadInfo.FileMD5}{_extension}"
                });
            }
            catch (Exception ex)
            {
                _isException = true;
                ReceiveServiceLog.Instance.Error($"UploadFileEx异常, 错误信息：{ex}");
                return Result.BadRequest(ex.Message);
            }
            finally
            {
                DataSealing();
            }
        }

        private bool DoAvatarFile(Stream body, string param, out string errMsg)
        {
            UploadEntity paramEntity = null;
            var operationResult = false;

            try
            {
                if (!ValidateAvatarFile(param, out paramEntity, out errMsg)) return false;
                _isNewFile = true;
                _uploadInfo = new UploadFileInfo
                {
                    FilePath = _provider.GetFilePath(paramEntity.UserId, paramEntity.FileMd5),
                    FileLength = paramEntity.FileLength,
                    FileMD5 = paramEntity.FileMd5,
                    UserID = paramEntity.UserId,
                    UploadLength = 0,
                    RelativePath = paramEntity.RelativePath
                };

                if (!WriteBytes(body, paramEntity.FileLength, out errMsg)) return false;

                if (!_provider.IsSameFile(_uploadInfo.FilePath, paramEntity.FileMd5))
                {
                    errMsg = "文件上传完成的Md5与param中的Md5不一致，请重新上传";
                    return false;
                }

                if (!DoAvatarFileCopy(out errMsg)) return false;
                DeleteFiles(paramEntity.FileMd5);
                operationResult = true;
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                DoBuriedPoint(paramEntity, operationResult);
            }
        }

        /// <summary>
        /// Stores one avatar: validates param including RelativePath, always writes from scratch,
        /// checks the MD5, copies the file to its relative path and deletes the files under the
        /// MD5's directory. Returns an empty string on success and the message otherwise;
        /// exceptions pass through.
        /// </summary>
        private async Task<string> DoAvatarFileAsync(Stream body, string param)
        {
            var errMsg = string.Empty;
            UploadEntity paramEntity = null;
            var operationResult = false;

            try
            {
                if (!ValidateAvatarFile(param, out paramEntity, out errMsg)) return errMsg;
                // Avatars are never resumed, so the file counts as new and UploadLength starts at
                // 0.
                _isNewFile = true;
                _uploadInfo = new UploadFileInfo
                {
                    FilePath = _provider.GetFilePath(paramEntity.UserId, paramEntity.FileMd5),
                    FileLength = paramEntity.FileLength,
                    FileMD5 = paramEntity.FileMd5,
                    UserID = paramEntity.UserId,
                    UploadLength = 0,
                    RelativePath = paramEntity.RelativePath
                };

                errMsg = await WriteBytesAsync(body, paramEntity.FileLength);
                if (!errMsg.IsNullOrEmpty()) return errMsg;
                if (!_provider.IsSameFile(_uploadInfo.FilePath, paramEntity.FileMd5))
                {
                    errMsg = "文件上传完成的Md5与param中的Md5不一致，请重新上传";
                    return errMsg;
                }

                if (!DoAvatarFileCopy(out errMsg)) return errMsg;
                DeleteFiles(paramEntity.FileMd5);
                operationResult = true;
                return string.Empty;
            }
            catch
            {
                throw;
            }
            finally
            {
                DoBuriedPoint(paramEntity, operationResult);
            }
        }

        /// <summary>
        /// Stores one plain file like DoAvatarFileAsync, but through the synchronous WriteBytes and
        /// with the copy in UploadDir named by MD5 and _extension; RelativePath is not required.
        /// </summary>
        private bool DoNormalFile(Stream body, string param, out string errMsg)
        {
            UploadEntity paramEntity = null;
            var operationResult = false;

            try
            {
                if (!ValidateParam(param, out paramEntity, out errMsg)) return false;
                _isNewFile = true;
                _uploadInfo = new UploadFileInfo
                {
                    FilePath = _provider.GetFilePath(paramEntity.UserId, paramEntity.FileMd5),
                    FileLength = paramEntity.FileLength,
                    FileMD5 = paramEntity.FileMd5,
                    UserID = paramEntity.UserId,
                    UploadLength = 0
                };

                if (!WriteBytes(body, paramEntity.FileLength, out errMsg)) return false;

                if (!_provider.IsSameFile(_uploadInfo.FilePath, paramEntity.FileMd5))
                {
                    errMsg = "文件上传完成的Md5与param中的Md5不一致，请重新上传";
                    return false;
                }

                if (!DoNormalFileCopy(out errMsg)) return false;
                DeleteFiles(paramEntity.FileMd5);
                operationResult = true;
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                DoBuriedPoint(paramEntity, operationResult);
            }
        }

        /// <summary>
        /// Copies a finished avatar to the path its RelativePath maps to. Returns true without
        /// copying when IsUploadOk reports the file incomplete or RelativePath is empty, and false
        /// for a path that IsInnerRelativePath rejects.
        /// </summary>
        private bool DoAvatarFileCopy(out string errMsg)
        {
            errMsg = null;
            try
            {
                if (!_uploadInfo.IsUploadOk()) return true;
                if (_uploadInfo.RelativePath.IsNullOrEmpty()) return true;
                if (!IsInnerRelativePath(_uploadInfo.RelativePath))
                {
                    errMsg = "参数RelativePath格式不正确.";
                    return false;
                }
                var path = _fileSystem.GetNormalFilePath(_uploadInfo.RelativePath);
                // Copies, overwriting, whenever the target path differs from the stored file, and
                // skips only when the target exists and is the same path, so the file is never
                // copied onto itself.
                if (!File.Exists(path) || _uploadInfo.FilePath != path) File.Copy(_uploadInfo.FilePath, path, true);
                return true;
            }
            catch (Exception e)
            {
                errMsg = $" 普通文件操作失败,错误:{e}.";
                return false;
            }
        }

        /// <summary>
        /// Copies a finished plain file to UploadDir as MD5 plus extension, for example "M.png" for
        /// MD5 value M, the name that the URI from UploadFileEx points to.
        /// </summary>
        private bool DoNormalFileCopy(out string errMsg)
        {
            errMsg = null;
            try
            {
                if (!_uploadInfo.IsUploadOk()) return true;
                var path = Path.Combine(_fileSystem.UploadDir, $"{_uploadInfo.FileMD5}{_extension}");
                if (!File.Exists(path) || _uploadInfo.FilePath != path) File.Copy(_uploadInfo.FilePath, path, true);
                return true;
            }
            catch (Exception e)
            {
                errMsg = $" 普通文件操作失败,错误:{e}.";
                return false;
            }
        }


        /// <summary>
        /// Runs ValidateParam and then requires a non-empty RelativePath that IsInnerRelativePath
        /// accepts.
        /// </summary>
        private bool ValidateAvatarFile(string param, out UploadEntity paramEntity, out string errMsg)
        {
            if (!ValidateParam(param, out paramEntity, out errMsg)) return false;
            if (paramEntity.RelativePath.IsNullOrEmpty())
            {
                errMsg = "参数RelativePath不能为NULL或空.";
                return false;
            }

            if (!IsInnerRelativePath(paramEntity.RelativePath))
            {
                errMsg = "参数RelativePath格式不正确.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only non-empty, non-rooted paths with no colon and no ".." segment, splitting on
        /// both slash kinds. Example: "img/a.png" passes, while "/img/a.png", "C:a.png" and
        /// "img\..\a.png" fail.
        /// </summary>
        private static bool IsInnerRelativePath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath) || relativePath.Contains(':')) return false;
            foreach (var part in relativePath.Split('/', '\\'))
                if (part == "..") return false;
            return true;
        }
    }
}
