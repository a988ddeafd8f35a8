/*
 * Key strings for session entries holding the language, visit flag, user handset, user and display
 * width.
 */
namespace Portal.Core.Domain.Model
{
    public static class SessionVariableNames
    {
        /// <summary>
        /// The key string is "Lang", not "Language".
        /// </summary>
        public const string Language = "Lang";
        public const string VisitLogged = "VisitLogged";
        public const string UserHandset = "UserHandset";
        public const string User = "User";
        public const string DisplayWidth = "DisplayWidth";
    }
}
