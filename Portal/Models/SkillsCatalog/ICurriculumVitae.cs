/*
 * Curriculum vitae record with background text and a read-only update time.
 */
using System;

namespace Portal.Models.SkillsCatalog
{
    public interface ICurriculumVitae
    {
        int Id { get; }
        string Background { get; set; }
        DateTime UpdatedOn { get; }
    }
}
