/*
 * Contract for deriving display strings from an IUser.
 */
using Portal.Model;

namespace Portal.Core.Adapters
{
    public interface IUserAdapter
    {
        string FullName { get; }
        string DisplayName { get; }
        void Initialize(IUser user);
    }
}
