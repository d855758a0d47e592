/*
 * Serves read-only settings data: the header records, either all of them or those of one category,
 * and a summary of the buildings the caller manages. Both header endpoints load non-deleted
 * headers together with their category and then rewrite every non-empty picture field from a
 * stored file name into an absolute https address under the request's host. The building summary
 * finds buildings through their manager list using the caller's identity claim and projects each
 * into a ResponseForDetailBuilding. The three repositories are injected and only read here.
 */
using System.Security.Principal;
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Symero.Apart.Data;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Settings;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models.Building;
using Symero.Apart.Presentation.Models.Payment;
using Symero.Apart.Utility;
using Building = Symero.Apart.Domain.Building.Building;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class SettingController : WebFramework.Api.BaseController
{
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<Headers> _headerRepository;
    private readonly  IRepository<Entities.User> _userRepository;

    public SettingController(IRepository<Building> buildingRepository, IRepository<Entities.User> userRepository, IRepository<Headers> headerRepository)
    {
        _buildingRepository = buildingRepository;
        _headerRepository = headerRepository;
        _userRepository = userRepository;
    }
    
    
    /// <summary>
    /// Returns every non-deleted header with its Category loaded; a category with no headers simply
    /// contributes nothing.
    /// </summary>
    [HttpGet("Header")]
    public async Task<IActionResult> HeaderGetAsync(CancellationToken cancellationToken)
    { 
        var headers = await _headerRepository.Table.Include(e => e.Category).Where(e => e.IsDeleted == false).ToListAsync();
        // The ten picture fields are handled one by one with the same rule: a null or empty value
        // is left as it is, and anything else is prefixed with the current host and the
        // Setting/Header storage path. For example, a stored "a.jpg" becomes an address ending in
        // /storage/content/Setting/Header/a.jpg. The scheme is always https, whatever scheme the
        // request used.
        headers.ForEach(header =>
        {
            if (!string.IsNullOrEmpty(header.picture1))
            {
                header.picture1 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture1}";
            }
            if (!string.IsNullOrEmpty(header.picture2))
            {
                header.picture2 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture2}";
            }
            if (!string.IsNullOrEmpty(header.picture3))
            {
                header.picture3 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture3}";
            }
            if (!string.IsNullOrEmpty(header.picture4))
            {
                header.picture4 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture4}";
            }
            if (!string.IsNullOrEmpty(header.picture5))
            {
                header.picture5 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture5}";
            }
            if (!string.IsNullOrEmpty(header.picture6)) 
            {
                header.picture6 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture6}";
            }
            if (!string.IsNullOrEmpty(header.picture7))
            {
                header.picture7 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture7}";
            }
            if (!string.IsNullOrEmpty(header.picture8))
            {
                header.picture8 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture8}";
            }
            if (!string.IsNullOrEmpty(header.picture9))
            {
                header.picture9 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture9}";
            }
            if (!string.IsNullOrEmpty(header.picture10))
            {
                header.picture10 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture10}";
            }
        });

        // No save is called in this method, so the rewritten addresses exist only in the returned
        // objects.
        return Ok(headers);
        
    }
    
    /// <summary>
    /// Same as HeaderGetAsync but limited to headers whose category's UniqWord equals the route
    /// value exactly; an unknown word gives a 200 with an empty list.
    /// </summary>
    [HttpGet("Header/{UniqWord}")]
    public async Task<IActionResult> HeaderGetWithUniqWordAsync(string UniqWord, CancellationToken cancellationToken)
    { 
        var headers = await _headerRepository.Table.Where(e => e.Category.UniqWord == UniqWord).Include(e => e.Category).Where(e => e.IsDeleted == false).ToListAsync();
        // Identical per-picture rewrite to HeaderGetAsync; a change to the storage path or scheme
        // has to be made in both places.
        headers.ForEach(header =>
        {
            if (!string.IsNullOrEmpty(header.picture1))
            {
                header.picture1 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture1}";
            }
            if (!string.IsNullOrEmpty(header.picture2))
            {
                header.picture2 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture2}";
            }
            if (!string.IsNullOrEmpty(header.picture3))
            {
                header.picture3 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture3}";
            }
            if (!string.IsNullOrEmpty(header.picture4))
            {
                header.picture4 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture4}";
            }
            if (!string.IsNullOrEmpty(header.picture5))
            {
                header.picture5 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture5}";
            }
            if (!string.IsNullOrEmpty(header.picture6)) 
            {
                header.picture6 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture6}";
            }
            if (!string.IsNullOrEmpty(header.picture7))
            {
                header.picture7 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture7}";
            }
            if (!string.IsNullOrEmpty(header.picture8))
            {
                header.picture8 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture8}";
            }
            if (!string.IsNullOrEmpty(header.picture9))
            {
                header.picture9 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture9}";
            }
            if (!string.IsNullOrEmpty(header.picture10))
            {
                header.picture10 = $"https://{Request.Host}/storage/content/Setting/Header/{header.picture10}";
            }
        });

        return Ok(headers);
        
    }
    
    
    /// <summary>
    /// Summarises each building in which the signed-in user appears among the managers; a user who
    /// manages none gets an empty list.
    /// </summary>
    [HttpGet("detailBuilding")]
    public async Task<IActionResult> DetailBuildingGetAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws when no user row matches the claim, so an unknown user fails here
        // rather than receiving an empty result.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        
     // Managers are matched by comparing UserId as text with the claim string. In the projection,
     // UnitCount is the stored UnitsCount while UnitSet counts the actual Units rows, so a
     // building declared with 10 units but holding 7 unit rows reports "10" and "7".
     // BuildingChargeInfos carries only the ChargeShareType of the first charge info, and
     // ExtraCosts is the number of extra-cost rows, all rendered as strings.
     var result= await _buildingRepository.TableNoTracking
             .Include(p => p.Managers)
             .Include(p => p.Units)
             .Include(p => p.BuildingChargeInfos)
             .ThenInclude(bci =>bci.CostTypeBuildingCharge)
             .ThenInclude(ctbc => ctbc.CostType)
             .Include(p => p.CustomBuildingUnitsChargeInfos)
             .Include(p => p.ExtraCosts)
             .Where(p => p.Managers.Any(m => m.UserId.ToString() == userId))
             .Select(p => new ResponseForDetailBuilding()
             {
                 BuildingId = p.Id,
                 BuildingName = p.Name,
                 UnitCount = p.UnitsCount.ToString(),
                 BuildingChargeInfos = p.BuildingChargeInfos.First().ChargeShareType,
                 ExtraCosts = p.ExtraCosts.Count.ToString(),
                 UnitSet = p.Units.Count().ToString()
             })
             .ToListAsync(cancellationToken);

     return Ok(result);
    }      
    
}
