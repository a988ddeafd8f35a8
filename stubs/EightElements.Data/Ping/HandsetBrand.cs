// Stand-in for the outside library EightElements.Data, which cannot be had here:
// only the members Portal's Handset uses.
namespace EightElements.Data.Ping
{
    public class HandsetBrand
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }
}
