/*
 * Contract for summary data and a decimal total of debts; neither method accepts a cancellation
 * token.
 */
using Symero.Apart.Services.SuperAdminServices.Overview.Models;

namespace Symero.Apart.Services.SuperAdminServices.Overview.Contracts;

public interface IOverviewService
{
    /// <summary>
    /// Get summary information
    /// </summary>
    Task<OverviewGetSummaryServiceResponseModel> GetSummaryAsync(); 
    Task<decimal> GetTotalDebtsAsync();
}
