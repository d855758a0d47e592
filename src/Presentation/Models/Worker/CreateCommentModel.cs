/*
 * New comment on the work given by WorkId, with text and a short score.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class CreateCommentModel
{
    public Guid WorkId { get; set; }
    public string Description { get; set; }
    public short Score { get; set; }
}
