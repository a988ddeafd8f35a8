/*
 * One email or phone entry with a default flag and a read-only Id.
 */
namespace Portal.Model
{
    public interface IContactInfo
    {
        int Id { get; }
        bool IsDefault { get; set; }
        string Value { get; set; }
        ContactInfoType Type { get; set; }
    }
}
