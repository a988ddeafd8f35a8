/*
 * Holds login form input, where user name and password are required, the password is marked for
 * password-style display, and a remember-me flag is included.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models
{
    public class LoginViewModel
    {
        [Required]
        public string UserName { get; set; } = string.Empty;

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;

        public bool RememberMe { get; set; }
    }
}
