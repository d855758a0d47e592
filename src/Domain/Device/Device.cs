/*
 * Stores a device registered to a user, identified by the DeviceId string and the int UserId, with
 * optional package name, app version, model, manufacturer and operating system details. No
 * navigation to User is declared, so only the raw UserId links the two. The configuration hides
 * soft-deleted devices from queries.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.Device;

public class Device : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public string DeviceId { get; set; }
    public string? PackageName { get; set; }
    public string? AppVersion { get; set; }
    public string? DeviceModel { get; set; }
    public string? Manufacturer { get; set; }
    public string? OperatingSystem { get; set; }
    public string? OperatingSystemVersion { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}


public class DeviceConfiguration : IEntityTypeConfiguration<Device>
{
    public void Configure(EntityTypeBuilder<Device> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
