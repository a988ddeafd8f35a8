/*
 * Regex patterns for Polish mobile and stationary phone numbers, each with an optional +48 prefix.
 */
namespace Portal.Core
{
    public class RegularExpressions
    {
        public const string POLISH_MOBILE_PHONE_NUMBER = @"^(\+48\s+)?\d{3}(\s*|\-)\d{3}(\s*|\-)\d{3}$";
        public const string POLISH_STATIONARY_PHONE_NUMBER = @"^(\+48\s*)?\d{2}\s*\d{3}(\s*|\-)\d{2}(\s*|\-)\d{2}$";
    }
}
