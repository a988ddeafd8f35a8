using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Sync;

/// <summary>
/// Binds the central server address, and Required rejects an empty or whitespace value with the
/// given message.
/// </summary>
public class SyncSettingsViewModel
{
    [Required(ErrorMessage = "Server address is required.")]
    [Display(Name = "Central server address")]
    public string CentralServerUrl { get; set; } = string.Empty;
}
