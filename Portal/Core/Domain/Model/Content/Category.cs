/*
 * Holds a category's numeric ID and its short description text.
 */
namespace Portal.Core.Domain.Model.Content
{
    public class Category
    {
        public int ID { get; set; }

        public string ShortDescription { get; set; }
    }
}
