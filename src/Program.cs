/*
 * Builds and runs the service. The listen address comes from ServerSetting:Http. The file system
 * is a singleton, while the database context and upload services are scoped per request.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using PC.Framework.Core;
using Server.Module.ReceiveService.Imp;
using Server.Module.ReceiveService.Interface;
using Server.Module.ResourceCenter;
using Server.Module.ResourceCenter.Interface;

var builder = WebApplication.CreateBuilder(args);
var http = builder.Configuration.GetSection("ServerSetting:Http").Get<HttpSetting>();
builder.WebHost.UseUrls($"http://{http.Ip}:{http.Port}");
builder.Services.Configure<ServerSetting>(builder.Configuration.GetSection("ServerSetting"));
builder.Services.AddSingleton<IFileSystem, FileSystem>();
builder.Services.AddDbContext<ResourceCenterDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("ResourceCenter")));
builder.Services.AddScoped<IUploadDbService, UploadDbService>();
builder.Services.AddScoped<IReceiveProvider, ReceiveProvider>();
builder.Services.AddScoped<IUpload, UploadImpl>();
builder.Services.AddControllers();

var app = builder.Build();
var fileSystem = app.Services.GetRequiredService<IFileSystem>();
// The context is scoped, so it is resolved inside a temporary scope; EnsureCreated builds the
// SQLite schema from the model when the database is missing.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ResourceCenterDbContext>().Database.EnsureCreated();

app.Use((context, next) =>
{
    // Lets handlers read or write the body synchronously; otherwise Kestrel throws on synchronous
    // body I/O.
    context.Features.Get<IHttpBodyControlFeature>().AllowSynchronousIO = true;
    return next();
});
// Serves the contents of Upload at the site root, including files whose extensions have no known
// content type.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(fileSystem.UploadDir),
    ServeUnknownFileTypes = true
});
app.MapControllers();
app.Run();
