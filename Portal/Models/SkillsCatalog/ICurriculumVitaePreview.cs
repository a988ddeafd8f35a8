/*
 * Curriculum vitae that also exposes read-only employer previews.
 */
using System.Collections.Generic;

namespace Portal.Models.SkillsCatalog
{
    public interface ICurriculumVitaePreview : ICurriculumVitae
    {
        IEnumerable<IEmployerPreview> Employers { get; }
    }
}
