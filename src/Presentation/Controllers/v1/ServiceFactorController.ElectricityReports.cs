/*
 * Lists the current service factors for the caller's area and returns them as view models. Both
 * actions first load the caller through the user service, then pass ListFilter a filter predicate,
 * the request's cancellation token, a projection and a set of include paths, and return either the
 * projected list or the service's failure message through Notify. List also projects per-group
 * energy totals. Each group total is the sum of Quantity over the non-deleted rows of the first
 * non-deleted report whose non-deleted configs include that group. For example, rows of 5 and 7
 * plus a deleted row of 3 give 12. A factor with no reports at all reports 0 for every group. The
 * second action runs the same filter and projection without these totals, so it needs only four
 * include paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1
{
    /// <summary>
    /// Both actions are mapped only to API version 1 through MapToApiVersion.
    /// </summary>
    [ApiVersion("1")]
    public partial class ServiceFactorController : BaseController
    {
        /// <summary>
        /// Supplies the calling user's info through GetUserInfo; its AreaId is the value both
        /// actions use to scope factors to the caller's area.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Runs ListFilter, which takes the filter predicate, the cancellation token, the
        /// projection into ServiceFactorViewModel and then any number of include paths as trailing
        /// lambdas, and returns a result with IsSuccess, Message and Value.
        /// </summary>
        private readonly IServiceFactorService _serviceFactorService;
        private readonly IElectricityEnergyReportService _electricityEnergyReportService;
        /// <summary>
        /// The constructor only stores the services it receives; no lookups run here, so all
        /// database work happens inside the actions on each request.
        /// </summary>
        public ServiceFactorController(IUserService userService, IServiceFactorService serviceFactorService, IElectricityEnergyReportService electricityEnergyReportService)
        {
            _userService = userService;
            _serviceFactorService = serviceFactorService;
            _electricityEnergyReportService = electricityEnergyReportService;
        }


        /// <summary>
        /// Returns the current factors of the user's area, each with per-group energy report
        /// totals.
        /// </summary>
        [HttpGet("List"), MapToApiVersion("1")]
        [SwaggerResponse(statusCode: 200, description: "", Type = typeof(List<ServiceFactorViewModel>))]
        public async Task<IActionResult> List(CancellationToken cancellationToken)
        {
            // The area filter depends on user.AreaId, so the user info has to be loaded before the
            // query runs.
            var user = await _userService.GetUserInfo(cancellationToken);


            // Both endpoints apply the same filter: only factors whose expiry is still in the
            // future by local server time (DateTime.Now), with non-zero turbine and loss amounts,
            // no partition subgroup, and the caller's area. Factors with a zero in either amount
            // are left out of the list, not reported as zero.
            var result = await _serviceFactorService.ListFilter(x =>
                x.ExpireDate > DateTime.Now &&
                x.BturbineServiceFactorNew != 0 &&
                x.TransAndDistrLossesAmount != 0 &&
                x.PartitionSubGroupId == null &&
                x.AreaId == user.AreaId,
                cancellationToken,
                x => new ServiceFactorViewModel()
                {
                    BurbineServiceFactorNew = x.BturbineServiceFactorNew,
                    CreateDate = x.CreateDate,
                    Id = x.Id,
                    TransAndDistrLossesAmount = x.TransAndDistrLossesAmount,
                    ExpireDate = x.ExpireDate,
                    PartitionSubGroupId = x.PartitionSubGroupId,
                    ServiceFactorDescription = x.ServiceFactorDescription,
                    Creator = new UserViewModel()
                    {
                        Fullname = x.CreatorUser.Fullname,
                        Id = x.CreatorUser.Id
                    },
                    Modifier = x.ModifierUser.IsNull() ? null! : new UserViewModel()
                    {
                        Fullname = x.ModifierUser.Fullname,
                        Id = x.ModifierUser.Id
                    },
                    Area = new AreaViewModel()
                    {
                        Name = x.Area.Name,
                        Id = x.Area.Id,
                    },
                    CurrentElectricityEnergyReport = new ElectricityEnergyReportViewModel()
                    {
                        Doe = !x.ElectricityEnergyReports.Any() ? 0 :
                         x.ElectricityEnergyReports
                        .First(x => !x.IsDelete &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete) != null &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete && x.GroupId == GroupId.Doe) != null)
                        .ElectricityEnergyReportRows.Where(x => !x.IsDelete).Sum(x => x.Quantity),
                        Dprs = !x.ElectricityEnergyReports.Any() ? 0 :
                         x.ElectricityEnergyReports
                        .First(x => !x.IsDelete &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete) != null &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete && x.GroupId == GroupId.Dprs) != null)
                        .ElectricityEnergyReportRows.Where(x => !x.IsDelete).Sum(x => x.Quantity),
                        Dpr = !x.ElectricityEnergyReports.Any() ? 0 :
                        x.ElectricityEnergyReports
                        .First(x => !x.IsDelete &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete) != null &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete && x.GroupId == GroupId.Dpr) != null)
                        .ElectricityEnergyReportRows.Where(x => !x.IsDelete).Sum(x => x.Quantity),
                        Dp = !x.ElectricityEnergyReports.Any() ? 0 :
                        x.ElectricityEnergyReports
                        .First(x => !x.IsDelete &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete) != null &&
                        x.CurrentElectricityEnergyReportConfigs.FirstOrDefault(x => !x.IsDelete && x.GroupId == GroupId.Dp) != null)
                        .ElectricityEnergyReportRows.Where(x => !x.IsDelete).Sum(x => x.Quantity),
                    },
                },
                x => x.Area,
                x => x.ElectricityEnergyReport,
                x => x.CreatorUser,
                x => x.ModifierUser,

                x => x.ElectricityEnergyReport.ElectricityEnergyReportRows,
                y => y.ElectricityEnergyReport.CreatorUser,
                y => y.ElectricityEnergyReport.ModifierUser,

                x => x.ElectricityEnergyReport.CurrentElectricityEnergyReportConfigs,

                x => x.ElectricityEnergyReport.ElectricityEnergyReportRows.Select(x => x.ElectricityMeter),
                x => x.ElectricityEnergyReport.ElectricityEnergyReportRows.Select(x => x.ElectricityMeter.ElectricPost),
                x => x.ElectricityEnergyReport.ElectricityEnergyReportRows.Select(x => x.ElectricityMeter.MeterDefinition)
                );

            // Failures from the service are passed to the caller as a notification message, not as
            // an exception.
            if (!result.IsSuccess)
                return Notify(result.Message);

            // On success the projected view models in result.Value are returned as 200. Modifier
            // is null for factors with no ModifierUser, while Creator and Area are always built
            // from their related rows. The four energy totals come from the included report rows,
            // configs and meters listed above.
            return Ok(result.Value);
        }

        /// <summary>
        /// Uses the same filter as List but leaves out CurrentElectricityEnergyReport, so the
        /// report rows, configs and meters are not included.
        /// </summary>
        [HttpGet("AvailableCurrentElectricityEnergyReport"), MapToApiVersion("1")]
        [SwaggerResponse(statusCode: 200, description: "", Type = typeof(List<ServiceFactorViewModel>))]
        public async Task<IActionResult> AvailableCurrentElectricityEnergyReport(CancellationToken cancellationToken)
        {
            // As in List, the user is loaded before the filter is built. The filter lambda
            // captures this user object, so user.AreaId is read when ListFilter evaluates the
            // predicate, not when the lambda is written.
            var user = await _userService.GetUserInfo(cancellationToken);
            // Keep this filter the same as the one in List so both endpoints return the same set
            // of factors.
            var result = await _serviceFactorService.ListFilter(x =>
                x.ExpireDate > DateTime.Now &&
                x.BturbineServiceFactorNew != 0 &&
                x.TransAndDistrLossesAmount != 0 &&
                x.PartitionSubGroupId == null &&
                x.AreaId == user.AreaId,
                cancellationToken,
                x => new ServiceFactorViewModel()
                {
                    BurbineServiceFactorNew = x.BturbineServiceFactorNew,
                    CreateDate = x.CreateDate,
                    Id = x.Id,
                    TransAndDistrLossesAmount = x.TransAndDistrLossesAmount,
                    ExpireDate = x.ExpireDate,
                    PartitionSubGroupId = x.PartitionSubGroupId,
                    ServiceFactorDescription = x.ServiceFactorDescription,
                    Creator = new UserViewModel()
                    {
                        Fullname = x.CreatorUser.Fullname,
                        Id = x.CreatorUser.Id
                    },
                    Modifier = x.ModifierUser.IsNull() ? null! : new UserViewModel()
                    {
                        Fullname = x.ModifierUser.Fullname,
                        Id = x.ModifierUser.Id
                    },
                    Area = new AreaViewModel()
                    {
                        Name = x.Area.Name,
                        Id = x.Area.Id,
                    },

                },
                x => x.Area,
                x => x.ElectricityEnergyReport,
                x => x.CreatorUser,
                x => x.ModifierUser);
            // Failures return the service's message through Notify, as in List.
            if (!result.IsSuccess)
                return Notify(result.Message);

            // The returned items carry the same factor, creator, modifier and area fields as List.
            // CurrentElectricityEnergyReport is never set by this projection, so each item keeps
            // that property's default value. This makes the response lighter when a caller only
            // needs to know which factors are available.
            return Ok(result.Value);
        }
    }
}
