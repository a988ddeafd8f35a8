// Stand-in for the outside library EightElements.Data, which cannot be had here:
// only what Portal's ContentPrice uses (a base class to derive from).
namespace EightElements.Data.Models
{
    public class Price
    {
    }
}
