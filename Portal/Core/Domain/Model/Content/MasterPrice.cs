/*
 * Ties a content price to a content type ID, such as the ones in ContentType.
 */
namespace Portal.Core.Domain.Model.Content
{
    public class MasterPrice : ContentPrice
    {
        public int ContentTypeID { get; set; }
    }
}
