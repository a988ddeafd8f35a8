/*
 * Fallback screen size of 240 by 320 and the "en" language code.
 */
namespace Portal.Core.Domain.Model
{
    public static class DefaultValues
    {
        public const int ScreenWidth = 240;
        public const int ScreenHeight = 320;
        public const string Language = "en";
    }
}
