/*
 * Contract for a unit list whose filtering, sorting and paging come from a GridifyQuery bound from
 * the query string.
 */
using Gridify;
using Microsoft.AspNetCore.Mvc;
using Symero.Apart.Services.SuperAdminServices.Unit.Models;

namespace Symero.Apart.Services.SuperAdminServices.Unit.Contracts;

public interface IUnitService
{
    Task<UnitGetUnitsServiceResponseModel> GetUnitsAsync([FromQuery] GridifyQuery query, CancellationToken cancellationToken);
}
