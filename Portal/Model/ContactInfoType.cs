/*
 * Kinds of contact entry, numbered from 1, so the default value 0 matches no member.
 */
namespace Portal.Model
{
    public enum ContactInfoType
    {
        Email = 1,
        Phone = 2
    }
}
