/*
 * Pairs a full name with an integer user id for a list.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class UserWorkerForCreateRequestList
{
    public string FullName { get; set; }
    public int UserId { get; set; }

}
