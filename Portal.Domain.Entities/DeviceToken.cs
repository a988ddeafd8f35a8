/*
 * Binds a Guid generated at construction to one outlet and group; IsRevoked starts false.
 */
using System;

namespace Portal.Domain.Entities;

public class DeviceToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int OutletID { get; set; }
    public int GroupID { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
