using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Worker;

/// <summary>
/// Links an expert to one skill (a WorkerSkill, stored in the ExpertSkill table) they offer.
/// </summary>
public class WorkerExpertise : BaseEntity<Guid>
{
    public Guid WorkerId { get; set; }
    public Workers Worker { get; set; }
    public Guid WorkerSkillId { get; set; }
    public WorkerSkill WorkerSkill { get; set; }
}
