/*
 * Marks entities whose creation time ApplicationDbContext stamps on insert.
 */
using System;

namespace Symero.Apart.Domain.Base;

public interface ICreateAndUpdateDateTime
{
    DateTime CreatedAtUtc { get; set; }
    DateTime? UpdatedAtUtc { get; set; }
}
