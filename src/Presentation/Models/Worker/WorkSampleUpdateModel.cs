/*
 * Form input for the work sample with this Id: optional WorkId, picPosition and videoPosition
 * integers, a description and one uploaded file.
 */
using Microsoft.AspNetCore.Http;

namespace Symero.Apart.Presentation.Models.Worker;


public class WorkSampleUpdateModel
{
    public Guid Id { get; set; }
    public Guid? WorkId { get; set; }
    public int? picPosition { get; set; }
    public int? videoPosition { get; set; }
    public string Description { get; set; }
    public IFormFile file { get; set; }
}
