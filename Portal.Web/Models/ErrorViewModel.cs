/*
 * Carries an optional request identifier to an error view and reports whether one is present to
 * show.
 */
namespace Portal.Web.Models
{
    public class ErrorViewModel
    {
        public string? RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
