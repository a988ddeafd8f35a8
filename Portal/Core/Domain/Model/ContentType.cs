/*
 * Numeric codes that tell games apart from wallpapers.
 */
namespace Portal.Core.Domain.Model
{
    public static class ContentType
    {
        public const int Game = 1;
        public const int Wallpaper = 2;
    }
}
