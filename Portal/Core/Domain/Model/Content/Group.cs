/*
 * Pairs a one-character group ID with a display name.
 */
namespace Portal.Core.Domain.Model.Content
{
    public class Group
    {
        /// <summary>
        /// A char, the same type as the codes in ContentGroupID.
        /// </summary>
        public char ID { get; set; }

        public string Name { get; set; }
    }
}
