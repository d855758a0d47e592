using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.services;

/// <summary>
/// A question (ParentId null) or an answer of a skill's request questionnaire; ExpertSkillId is
/// the skill, ParentId the question an answer belongs to.
/// </summary>
public class ServiceCategories : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid ExpertSkillId { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; }
    public string? DetailTitle { get; set; }
    public string? Description { get; set; }
    public string? Image { get; set; }
    public string? Option { get; set; }
    public string? Pages { get; set; }
    public string? IsActive { get; set; }
    public decimal? Price { get; set; }
    public string? Unit { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
