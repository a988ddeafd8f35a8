/*
 * Derives a user's name strings from an IUser passed in through Initialize, which must be called
 * before either property is read. FullName joins the first and last names with a space, or uses
 * whichever one is present. DisplayName uses that result and falls back to the login when it is
 * blank.
 */
using System;
using Portal.Model;

namespace Portal.Core.Adapters
{
    public class UserAdapter : IUserAdapter
    {
        #region IUserAdapter implementation

        public string DisplayName
        {
            get
            {
                var user = this.GetUser();

                var fullName = this.GetFullName(user);

                // Suppose FirstName is a single space and LastName is empty. GetFullName returns "
                // ", and this whitespace check still replaces it with Login.
                if(string.IsNullOrWhiteSpace(fullName))
                    return user.Login;

                return fullName;
            }
        }

        public string FullName
        {
            get
            {
                var user = this.GetUser();

                return this.GetFullName(user);
            }
        }

        public void Initialize(IUser user)
        {
            this._user = user;
        }

        #endregion

        #region Private members

        private IUser _user = null;

        /// <summary>
        /// Every property goes through this guard, so a read before Initialize throws instead of
        /// dereferencing null.
        /// </summary>
        protected IUser GetUser()
        {
            if (this._user == null)
            {
                throw new ArgumentNullException("User is not initialized!");
            }

            return this._user;
        }

        private string GetFullName(IUser user)
        {
            // Null and empty both count as missing, but whitespace does not. For FirstName "X" and
            // LastName null, the result is "X".
            if (!string.IsNullOrEmpty(user.FirstName) && !string.IsNullOrEmpty(user.LastName))
            {
                return string.Format("{0} {1}", user.FirstName, user.LastName);
            }
            if (!string.IsNullOrEmpty(user.FirstName))
                return user.FirstName;
            if (!string.IsNullOrEmpty(user.LastName))
                return user.LastName;

            return string.Empty;
        }

        #endregion
    }
}
