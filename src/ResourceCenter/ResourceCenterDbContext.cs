/*
 * Defines two tables with composite keys. A resource row is keyed by package and resource id, so
 * one resource can sit in many packages. A progress row is keyed by user and file MD5, and Find
 * must get the keys in that order.
 */
using Microsoft.EntityFrameworkCore;
using Server.Module.ReceiveService.Protocols;
using Server.Module.ResourceCenter.Tables;

namespace Server.Module.ResourceCenter;

public class ResourceCenterDbContext : DbContext
{
    public ResourceCenterDbContext(DbContextOptions<ResourceCenterDbContext> options) : base(options)
    {
    }

    public DbSet<TblResourceTree> TblResourceTree { get; set; }

    public DbSet<UploadFileInfo> UploadFileInfo { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TblResourceTree>().HasKey(t => new { t.BpkId, t.ResourceId });
        modelBuilder.Entity<UploadFileInfo>().HasKey(t => new { t.UserID, t.FileMD5 });
    }
}
