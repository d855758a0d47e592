/*
 * Carries an existing comment's Id together with new text and score.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class UpdateCommentModel
{
    public Guid Id { get; set; }
    public string Description { get; set; }
    public short Score { get; set; }
}
