/*
 * Numeric codes for subscription states, from New at 0 to Pending at 3.
 */
namespace Portal.Core.Domain.Model
{
    public static class SubscriptionStatus
    {
        public const int New = 0;
        public const int Active = 1;
        public const int Suspended = 2;
        public const int Pending = 3;
    }
}
