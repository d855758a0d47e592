/*
 * Multipart form input for a work sample: optional WorkId, a description and a list of uploaded
 * files.
 */
using Microsoft.AspNetCore.Http;

namespace Symero.Apart.Presentation.Models.Worker;
public class WorkSampleModel
{
    public Guid? WorkId { get; set; }
    public string Description { get; set; }
    public List<IFormFile> files { get; set; }
}
