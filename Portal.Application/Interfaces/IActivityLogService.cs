/*
 * Contract for asynchronously recording who performed which action on an entity.
 */
using System.Threading.Tasks;

namespace Portal.Application.Interfaces
{
    public interface IActivityLogService
    {
        Task LogAsync(string entityType, string action, string description, string performedBy);
    }
}
