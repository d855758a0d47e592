/*
 * Result of an upload: a success flag, an optional file name and an error message.
 */
namespace Symero.Apart.Presentation.Models.Upload
{
    public class UploadResponse
    {
        public bool Success { get; set; }
        public string? FileName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
