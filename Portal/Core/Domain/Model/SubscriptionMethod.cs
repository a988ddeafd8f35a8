/*
 * Numeric codes for subscribing over WAP or by short-code SMS.
 */
namespace Portal.Core.Domain.Model
{
    public static class SubscriptionMethod
    {
        public const int Wap = 0;
        public const int ShortCodeSms = 1;
    }
}
