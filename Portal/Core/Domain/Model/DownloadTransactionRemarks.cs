/*
 * Fixed remark texts for download transactions, covering redeemable and free downloads, success,
 * error and insufficient funds.
 */
namespace Portal.Core.Domain.Model
{
    public static class DownloadTransactionRemarks
    {
        public const string RedeemableGameDownload = "Redeemable Game Download";
        public const string FreeSubscriberCreditDownload = "Free Subscriber Credit Download";
        public const string FreeGame = "Free Game";
        public const string Success = "Success";
        public const string Error = "Error";
        public const string InsufficientFunds = "Insufficient Funds";
    }
}
