namespace Portal.Core.Domain.Model.Content
{
    public class ContentBase
    {
        public int ID { get; set; }

        public string ContentName { get; set; }

        /// <summary>
        /// The Provider type used here is marked obsolete, so each use of this property draws a
        /// compiler warning.
        /// </summary>
        public Provider Provider { get; set; }

        public string LanguageCode { get; set; }

        public string Title { get; set; }

        public string Copyright { get; set; }

        public ContentPrice Price { get; set; }
    }
}
