/*
 * Numeric codes for the Java and Android kinds of game file.
 */
namespace Portal.Core.Domain.Model
{
    public static class GameFileType
    {
        public const int Java = 1;
        public const int Android = 2;
    }
}
