namespace Portal.Core.Domain.Model.Handsets
{
    /// <summary>
    /// A handset's operating system; Handset starts it as ID -1, "Unknown".
    /// </summary>
    public class OS
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }
}
