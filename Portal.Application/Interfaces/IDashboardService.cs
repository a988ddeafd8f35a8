/*
 * Contract for fetching dashboard statistics, with optional group and outlet filters.
 */
using System.Threading.Tasks;
using Portal.Application.Models;

namespace Portal.Application.Interfaces
{
    public interface IDashboardService
    {
        Task<DashboardStats> GetStatsAsync(int? groupId = null, int? outletId = null);
    }
}
