/*
 * Gives an entity a deletion flag and an optional deletion time.
 */
using System;

namespace Symero.Apart.Domain.Base;

public interface ISoftDelete
{
    bool IsDeleted { get; set; }
    DateTime? DeletedAtUtc { get; set; }
}
