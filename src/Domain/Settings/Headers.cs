/*
 * A soft-deletable banner row linked to a required HeaderCategory through CategoryId, with its
 * pictures spread over ten fixed columns. Its creation time is stamped by the context on insert.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Settings;

/// <summary>
/// An app banner with up to ten pictures (file names under Setting/Header), grouped by Category.
/// </summary>
public class Headers : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid CategoryId { get; set; }
    public HeaderCategory Category { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// IsActive is a nullable string rather than a bool, so every reader and writer must agree on
    /// the text it holds.
    /// </summary>
    public string? IsActive { get; set; }
    public string? Links { get; set; }
    /// <summary>
    /// Each slot holds one file name or null, so a banner can never store more than ten pictures,
    /// the limit the invalid_picture_numbers message states.
    /// </summary>
    public string? picture1 { get; set; }
    public string? picture2 { get; set; }
    public string? picture3 { get; set; }
    public string? picture4 { get; set; }
    public string? picture5 { get; set; }
    public string? picture6 { get; set; }
    public string? picture7 { get; set; }
    public string? picture8 { get; set; }
    public string? picture9 { get; set; }
    public string? picture10 { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
