/*
 * Models a game as content with text for its controls, features, play instructions and
 * descriptions; two games count as equal when they have the same runtime type and ID.
 */
namespace Portal.Core.Domain.Model.Content
{
    public class Game : ContentBase
    {
        public string Controls { get; set; }

        public string Features { get; set; }

        public string HowToPlay { get; set; }

        public string LongDescription { get; set; }

        public string ShortDescription { get; set; }

        public string Overview { get; set; }

        public override bool Equals(object g2)
        {
            // The exact GetType check means a Game never equals an instance of a subclass, even
            // one with the same ID.
            if (g2 == null || this.GetType() != g2.GetType())
            {
                return false;
            }

            return this.ID == ((Game) g2).ID;
        }

        public override int GetHashCode()
        {
            // Hashing the ID's string form keeps equal IDs at equal hashes, so ID must not change
            // while a Game is a key in a hash set or dictionary.
            return this.ID.ToString().GetHashCode();
        }
    }
}
