/*
 * One row of a worker request list: full and father's name, province and city as text, integer
 * status, image URL and creation time.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class WorkerRequestList
{
    public Guid Id { get; set; }
    public string FullName { get; set; }
    public string FatherName { get; set; }
    public string Province { get; set; }
    public string City { get; set; }
    public int Status { get; set; }
    public string personalImageUrl { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
