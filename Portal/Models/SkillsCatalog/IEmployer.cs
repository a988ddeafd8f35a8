/*
 * Employer entry with a start date and a nullable end date.
 */
using System;

namespace Portal.Models.SkillsCatalog
{
    public interface IEmployer
    {
        int Id { get; }
        string Name { get; set; }
        DateTime From { get; set; }
        DateTime? To { get; set; }
    }
}
