/*
 * Project entry with a position, a description, a start date and a nullable end date.
 */
using System;

namespace Portal.Models.SkillsCatalog
{
    public interface IProjectPreview
    {
        string Position { get; set; }
        string Description { get; set; }
        DateTime From { get; set; }
        DateTime? To { get; set; }
    }
}
