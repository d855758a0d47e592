/*
 * Serves a GET report of received service factors. The caller is resolved from the request token,
 * and the request is refused with 401 when no user is found. Otherwise the cancellation token is
 * passed to the service-factor service, and its result is wrapped by the shared Response helper.
 */
using Asp.Versioning;
using AutoMapper;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.UnitOfWork.BAL.Invoices;
using Symero.Apart.Domain.UnitOfWork.BAL.ServiceTypes;
using Symero.Apart.Presentation.Model;
using Symero.Apart.Presentation.Model.Invoice;
using Symero.Apart.Presentation.Service.ApiService;
using WebFramework.Api;
using WebFramework.Entities;
using System.Linq.Expressions;
using Symero.Apart.Presentation.Model.ContractCustomer;
using Symero.Apart.Domain.UnitOfWork.BAL.Contracts;
using Symero.Apart.Presentation.Model.ServiceFactor;
namespace Symero.Apart.Presentation.Controllers.v1;

/// <summary>
/// کنترلر مدیریت فاکتور ها
/// </summary>
[ApiVersion("1")]
public partial class ServiceFactorController : BaseController
{
    [HttpGet]
    [Route("ReportAllFactorReceive")]
    public async Task<IActionResult> ReportAllFactorReceive(CancellationToken cancellationToken)
    {
        try
        {
            var user = await Security.GetUserByToken(_sysUserService);
            // The user check runs before the report is requested, so a caller without a resolvable
            // user never reaches the service.
            if (user == null)
                return Unauthorized();
            var pagingData = ResponseApi.GetDataFromHeader(Request);


            return Response(await _serviceFactorService.ReportAllFactorReceive(cancellationToken));
        }
        catch (Exception exp)
        {
            // Any exception from the user lookup, the header read or the report call ends up here.
            return ResponseErrorHandling(exp);
        }
    }
}
