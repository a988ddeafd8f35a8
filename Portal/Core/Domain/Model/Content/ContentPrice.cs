/*
 * Adds a price class label to the price fields inherited from the base Price type.
 */
namespace Portal.Core.Domain.Model.Content
{
    public class ContentPrice : EightElements.Data.Models.Price
    {
        public string PriceClass { get; set; }
    }
}
