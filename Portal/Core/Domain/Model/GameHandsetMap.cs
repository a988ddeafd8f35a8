/*
 * Links a content item to a handset, with the file name and file type to deliver for that pair.
 */
namespace Portal.Core.Domain.Model
{
    public class GameHandsetMap
    {
        public int ID { get; set; }

        public int ContentID { get; set; }

        public int HandsetID { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Holds one of the codes in GameFileType.
        /// </summary>
        public int FileType { get; set; }
    }
}
