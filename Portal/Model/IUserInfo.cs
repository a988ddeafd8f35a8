/*
 * Groups a user with separate primary and secondary email slots and primary and secondary phone
 * slots.
 */
namespace Portal.Model
{
    public interface IUserInfo
    {
        IUser User { get; set; }
        IContactInfo PrimaryEmail { get; set; }
        IContactInfo SecondaryEmail { get; set; }
        IContactInfo PrimaryPhone { get; set; }
        IContactInfo SecondaryPhone { get; set; }
    }
}
