/*
 * Describes one unit of a building, tied to it through BuildingId, with its meterage, floor,
 * direction, and warehouse and parking flags. Owner, resident and contract rows hang off the unit
 * through its three collections. It carries the same creation, update and soft-delete fields as
 * the other entities.
 */
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;

namespace Symero.Apart.Domain.Building;

public class Unit : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid BuildingId { get; set; }
    public Building Building { get; set; }

    public int DisplayId { get; set; }
    public string Name { get; set; }
    public int Meterage { get; set; }
    public int Floor { get; set; }
    public bool HasWareHouse { get; set; }
    public bool HasParking { get; set; }
    public string? Direction { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public ICollection<UnitOwner> Owners { get; set; }
    public ICollection<UnitResident> Residents { get; set; }
    public ICollection<UnitContract> Contracts { get; set; }
}
