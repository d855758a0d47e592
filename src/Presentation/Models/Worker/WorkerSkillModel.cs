/*
 * A skill as an Id plus its text, in lowercase value.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class WorkerSkillModel
{
    public string value { get; set; }
    public Guid Id { get; set; }
    
}
