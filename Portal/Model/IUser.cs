/*
 * User identity with read-only Id and Login and settable first and last names.
 */
namespace Portal.Model
{
    public interface IUser
    {
        int Id { get; }
        string Login { get; }
        string FirstName { get; set; }
        string LastName { get; set; }
    }
}
