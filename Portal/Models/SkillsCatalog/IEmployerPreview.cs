/*
 * Employer entry without an Id, with a start date, a nullable end date and a read-only list of
 * project previews.
 */
using System;
using System.Collections.Generic;

namespace Portal.Models.SkillsCatalog
{
    public interface IEmployerPreview
    {
        string Name { get; set; }
        DateTime From { get; set; }
        DateTime? To { get; set; }
        IEnumerable<IProjectPreview> Projects { get; }
    }
}
