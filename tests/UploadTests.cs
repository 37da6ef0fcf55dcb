/*
 * Runs the whole service in memory through WebApplicationFactory and checks it end to end.
 * Requests go out as JSON, or as multipart with a JSON param part and a resource file part.
 * Answers are read from the message and data envelope, and effects are checked on disk and in
 * SQLite. Each test instance has its own temporary root and one random 100,000-byte file with its
 * lowercase hex MD5.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Server.Module.ResourceCenter;

namespace Server.Module.ReceiveService.Tests;

public class UploadTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("receive-").FullName;
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;
    private readonly byte[] _file = RandomNumberGenerator.GetBytes(100_000);
    private readonly string _md5;

    public UploadTests()
    {
        // StorageRoot and the connection string are overridden, so FileSystem and
        // ResourceCenterDbContext both work inside _root.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("StorageRoot", _root)
            .UseSetting("ConnectionStrings:ResourceCenter", $"Data Source={Path.Combine(_root, "test.db")}"));
        _client = _factory.CreateClient();
        _md5 = Convert.ToHexString(MD5.HashData(_file)).ToLowerInvariant();
    }

    public void Dispose()
    {
        _factory.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The defaults describe the whole test file as resource r1 of package b1 for user u1.
    /// </summary>
    private object Param(string bpkId = "b1", string userId = "u1", string fileMd5 = null, long? fileLength = null, string relativePath = null) =>
        new { BpkId = bpkId, UserId = userId, FileMd5 = fileMd5 ?? _md5, FileLength = fileLength ?? _file.Length, ResourceId = "r1", RelativePath = relativePath };

    private async Task<JsonNode> Post(string job, object body)
    {
        var response = await _client.PostAsJsonAsync($"api/Upload/{job}", body);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonNode> Send(string job, object param, byte[] file, string fileName = "a.bin")
    {
        using var content = new MultipartFormDataContent();
        // A null param leaves out the param part entirely, which the refusal test relies on.
        if (param != null) content.Add(new StringContent(JsonSerializer.Serialize(param)), "param");
        content.Add(new ByteArrayContent(file), "resource", fileName);
        var response = await _client.PostAsync($"api/Upload/{job}", content);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private static object Row(string bpkId, string md5) => new { BpkId = bpkId, ResourceId = "r1", ZipFileMd5 = md5 };

    /// <summary>
    /// Reply properties arrive in camelCase, so the offset is at data.fileOffset.
    /// </summary>
    private long Offset(JsonNode answer) => answer["data"]["fileOffset"].GetValue<long>();

    [Fact]
    public async Task PackageFileLandsInEveryPackageThatListsIt()
    {
        // An empty message marks success; both rows name resource r1 with the same MD5.
        Assert.Equal("", (string)(await Post("UploadBpkInfo", new[] { Row("b1", _md5), Row("b2", _md5) }))["message"]);
        // One child upload must place a copy in both Bpk/b1 and Bpk/b2 and record each path in its
        // own row.
        Assert.Equal("", (string)(await Send("UploadBpkChildFile", Param(), _file))["message"]);

        using var scope = _factory.Services.CreateScope();
        var rows = scope.ServiceProvider.GetRequiredService<ResourceCenterDbContext>().TblResourceTree.ToList();
        Assert.Equal(2, rows.Count);
        foreach (var row in rows)
        {
            Assert.Equal(_md5, row.ZipFileMd5);
            Assert.Equal(Path.Combine(_root, "Bpk", row.BpkId, _md5), row.ZipFilePath);
            Assert.Equal(_file, File.ReadAllBytes(row.ZipFilePath));
        }
    }

    [Fact]
    public async Task CutOffUploadResumesFromTheOffsetGetFileInfoAnswers()
    {
        await Post("UploadBpkInfo", new[] { Row("b1", _md5) });
        Assert.Equal(0, Offset(await Post("GetFileInfo", Param())));

        // Only the first 40,000 bytes are sent, and the upload is refused. Those bytes are kept,
        // so GetFileInfo answers 40,000, and sending the remaining 60,000 bytes completes the
        // file.
        Assert.Equal("文件数据不完整,请检查数据后重试.", (string)(await Send("UploadBpkChildFile", Param(), _file[..40_000]))["message"]);
        var offset = Offset(await Post("GetFileInfo", Param()));
        Assert.Equal(40_000, offset);

        Assert.Equal("", (string)(await Send("UploadBpkChildFile", Param(), _file[(int)offset..]))["message"]);
        // Once the package file exists, the answer is the declared length of 100,000.
        Assert.Equal(_file.Length, Offset(await Post("GetFileInfo", Param())));
        Assert.Equal(_file, File.ReadAllBytes(Path.Combine(_root, "Bpk", "b1", _md5)));

        // Builds a real multipart body with boundary drop and cuts off its last 40,000 bytes,
        // which removes the end of the file part and the closing boundary. It then posts the body
        // raw with the original content type.
        using var dropped = new MultipartFormDataContent("drop");
        dropped.Add(new StringContent(JsonSerializer.Serialize(Param(bpkId: "b2", userId: "u2"))), "param");
        dropped.Add(new ByteArrayContent(_file), "resource", "a.bin");
        var body = await dropped.ReadAsByteArrayAsync();
        using var cut = new ByteArrayContent(body[..(body.Length - 40_000)]);
        cut.Headers.ContentType = dropped.Headers.ContentType;
        await _client.PostAsync("api/Upload/UploadBpkChildFile", cut);
        using var scope = _factory.Services.CreateScope();
        // The progress row must match the partial bytes GetFileInfo sees; Single also requires
        // that u1's finished upload left no progress row.
        Assert.Equal(Offset(await Post("GetFileInfo", Param(bpkId: "b2", userId: "u2"))), scope.ServiceProvider.GetRequiredService<ResourceCenterDbContext>().UploadFileInfo.Single().UploadLength);
    }

    [Fact]
    public async Task ListFileInfoAnswersAnOffsetForEachResource()
    {
        await Post("UploadBpkInfo", new[] { Row("b1", _md5) });
        await Send("UploadBpkChildFile", Param(), _file);

        var answer = await Post("ListFileInfo", new
        {
            BpkId = "b1", UserId = "u1",
            ResourceList = new[] { new { FileMd5 = _md5, ResourceId = "r1", FileLength = 100_000 }, new { FileMd5 = "0a", ResourceId = "r2", FileLength = 5 } }
        });
        // Offsets come back in request order: the stored r1 reports its full length, and the
        // unknown MD5 reports 0.
        Assert.Equal(new long[] { 100_000, 0 }, answer["data"]["resourceList"].AsArray().Select(r => r["fileOffset"].GetValue<long>()));
    }

    [Fact]
    public async Task SavedIcpkRowReceivesItsFile()
    {
        Assert.Equal("", (string)(await Post("SaveIcpk", Row("b7", _md5)))["message"]);
        // No b1 row exists, yet the file lands under b7, so placement follows the rows holding
        // resource r1 rather than the BpkId in param.
        await Send("UploadBpkChildFile", Param(), _file);
        Assert.True(File.Exists(Path.Combine(_root, "Bpk", "b7", _md5)));
    }

    [Fact]
    public async Task ChangedPackageFileDeletesTheOldOne()
    {
        await Post("UploadBpkInfo", new[] { Row("b1", _md5) });
        await Send("UploadBpkChildFile", Param(), _file);
        var oldPath = Path.Combine(_root, "Bpk", "b1", _md5);
        Assert.True(File.Exists(oldPath));

        // A new MD5 for b1/r1 must delete the file stored under the old one.
        await Post("UploadBpkInfo", new[] { Row("b1", "0a") });
        Assert.False(File.Exists(oldPath));
    }

    [Theory]
    [InlineData(null, "参数param不能为NULL或空.")]
    [InlineData("userId", "参数userId不能为NULL或空.")]
    [InlineData("fileMd5", "参数fileMd5不能为NULL或空.")]
    [InlineData("fileLength", "参数fileLength值不能小于或等于0.")]
    [InlineData("md5", "文件上传完成的Md5与param中的Md5不一致，请重新上传")]
    public async Task BadPackageUploadIsRefused(string fault, string message)
    {
        // Each case breaks one field of an otherwise valid param; the last case sends 32 zeros, a
        // well-formed MD5 that the file's hash does not match.
        var param = fault switch
        {
            null => null,
            "userId" => Param(userId: ""),
            "fileMd5" => Param(fileMd5: ""),
            "fileLength" => Param(fileLength: 0),
            _ => Param(fileMd5: new string('0', 32))
        };
        Assert.Equal(message, (string)(await Send("UploadBpkChildFile", param, _file))["message"]);
    }

    [Fact]
    public async Task UploadedAvatarIsListedAsHeld()
    {
        Assert.Equal("", (string)(await Send("UploadFile", Param(relativePath: "avatars/u1.png"), _file))["message"]);
        // A path that climbs out with ../ is refused.
        Assert.Equal("参数RelativePath格式不正确.", (string)(await Send("UploadFile", Param(relativePath: "../u1.png"), _file))["message"]);

        var answer = await Post("ListAvatar", new
        {
            Avatars = new[]
            {
                new { Md5 = _md5, RelativePath = "avatars/u1.png" },
                new { Md5 = "0a", RelativePath = "avatars/u1.png" },
                new { Md5 = _md5, RelativePath = "../Upload/avatars/u1.png" }
            }
        });
        // Exsit is true only for the right MD5 at the stored path; a wrong MD5 answers false, and
        // so does a path reaching the same file through ../Upload.
        Assert.Equal(new[] { true, false, false }, answer["data"]["avatars"].AsArray().Select(a => a["exsit"].GetValue<bool>()));
    }

    [Fact]
    public async Task UploadFileExLinkDownloadsTheSameBytes()
    {
        var answer = await Send("UploadFileEx", Param(), _file, "doc.pdf");
        var uri = new Uri((string)answer["data"]["uri"]);
        // The link names the file by its MD5 plus the original extension, and static files served
        // from Upload return the same bytes.
        Assert.Equal($"/{_md5}.pdf", uri.AbsolutePath);
        Assert.Equal(_file, await _client.GetByteArrayAsync(uri.AbsolutePath));
    }
}
