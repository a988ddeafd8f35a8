/*
 * Numeric codes that tell content downloads apart from subscription transactions.
 */
namespace Portal.Core.Domain.Model
{
    public static class TransactionType
    {
        public const int ContentDownload = 1;
        public const int Subscription = 2;
    }
}
