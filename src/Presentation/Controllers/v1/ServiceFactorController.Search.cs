/*
 * Handles a GET search for service factor records. It loads the calling user and returns a 400
 * result when a tenant or owner asks for data outside their allowed scope. It then builds one
 * IQueryable of ServiceFactor, adding a Where clause for each filter field that is set, and limits
 * rows to the caller's own or, for owner accounts, to users linked to them through UserHouse. Rows
 * are ordered newest DateDebit first and projected through the AutoMapper configuration;
 * exceptions are mapped to 400 or 500 results.
 */
using System.ComponentModel;
using Asp.Versioning;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Coravel.Queuing;
using Entities;
using Entities.Dtos.Service;
using Entities.Filters.Service;
using Jobs.Coravel;
using Jobs.Coravel.Dtos;
using Jobs.Hangfire.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Services;
using Services.Contracts;
using Swashbuckle.AspNetCore.Annotations;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

public partial class ServiceFactorController : BaseController
{
	[HttpGet("search"), SwaggerResponse(500, "خطا سمت سرور رخ داده است", typeof(ApiResult))]
	public async Task<IActionResult> Search(ServiceFactorFilter entityFilter, [Description("جواب داده تمام شود؟")] bool pagingData, CancellationToken cancellationToken)
	{
		// The scope adds the controller, action and verb names to every log entry written inside
		// it, including those from the catch and finally blocks.
		using (Logger.BeginScope(new Dictionary<string, object?>
		#region DebugInformation
		{
			["Controller"] = nameof(ServiceFactorController),
			["Action"] = nameof(Search),
			["ActionType"] = nameof(HttpGetAttribute)
		}))
		try
		{
			/*
			 * جور بودن جوابی که کاربر درخواست کرده برای همسایه بودن 
			 * عدم جور بودن جواب یک همسایه برای کاربر های صاحب ساختمان هم
			 * جدا بودن سرویس فکتور صاحب ساختمان از جواب مستاجر
			 */
			var user = await UnitOfWork.GetAsync<Entities.User, Guid>(c => c.Id == GetUserId<Guid>(), cancellationToken);
			// The tenant check runs before any filter is built, so a failing check returns
			// NotDefinedUserRole without querying service factors.
			if (User.IsInRole(Jobs.Hangfire.SystemRoles.Tenant.ToString()))
			{
				var isAppropriate = await UnitOfWork.Query<UserHouse>().Where(c => c.UserId == user.OwnerId).Select(c => c.UserId == GetUserId<Guid>()).AnyAsync(cancellationToken);
				if (!isAppropriate)
				{
					return BadRequest(new ApiResult(false, ApiResultStatusCode.NotDefinedUserRole, "شما تکلیف ندارید"));
				}
			}
			// An owner may list only their own id in ForUserIds: for example {self, X} counts one
			// foreign id and the request is rejected.
			if (User.IsInRole(Jobs.Hangfire.SystemRoles.Owner.ToString()) && entityFilter.ForUserIds.Count(c => c != GetUserId<Guid>()) > 0)
			{
				return BadRequest(new ApiResult(false, ApiResultStatusCode.NotDefinedUserRole, "شما تکلیف ندارید"));
			}

			// Every filter below narrows the same query with AND, and nothing reaches the database
			// until ToListAsync.
			var result = UnitOfWork.Query<Entities.ServiceFactor>();
			if (entityFilter.UserId.HasValue)
				result = result.Where(c => c.UserId == entityFilter.UserId);
			if (entityFilter.Id.HasValue)
				result = result.Where(c => c.Id == entityFilter.Id);
			if (entityFilter.InRange)
				result = result.Where(c => c.DateDebit >= entityFilter.FromDateDebit && c.DateDebit <= entityFilter.ToDateDebit);
			if (!string.IsNullOrWhiteSpace(entityFilter.Title))
				result = result.Where(c => c.Title.Contains(entityFilter.Title));
			if (entityFilter.ForUserId.HasValue)
				result = result.Where(c => c.UserId == entityFilter.ForUserId);
			// This branch depends on the stored IsOwner flag, not on the role checked above.
			if (user.IsOwner)
			{
				// The neighbour ids are loaded into a list first, so the later Contains tests
				// against in-memory values.
				var neighbourIds = await UnitOfWork.Query<UserHouse>()
					.Where(c => c.OwnerId == GetUserId<Guid>()).Select(c => c.UserId)
					.ToListAsync(cancellationToken);
				if (entityFilter.ForUserIds.Count > 0)
				{
					var currentUserId = GetUserId<Guid>();
					// A row must be requested and also belong to a neighbour or the owner, so
					// requesting only {owner} keeps just the owner's own rows.
					result = result.Where(c => entityFilter.ForUserIds.Contains(c.UserId)
						&& (neighbourIds.Contains(c.UserId) || c.UserId == currentUserId));
				}
				else
				{
					result = result.Where(c => neighbourIds.Contains(c.UserId));
				}
			}
			else
			{
				// Non-owners see only their own rows, in addition to any UserId or ForUserId
				// filter applied above.
				result = result.Where(c => c.UserId == GetUserId<Guid>());
			}

			result = result.OrderByDescending(c => c.DateDebit);

			var items = pagingData
				? await result.ProjectTo<ServiceFactorSearchItem<Guid, string, Guid, string, System.DateTime, decimal, decimal, Guid?, string, EntityReference<Guid, string>, EntityReference<Guid, string>, UnitReference<Guid, string>, StatusReference<int, string, string>, string>>(Mapper.ConfigurationProvider).ToListAsync(cancellationToken)
				: await result.ProjectTo<ServiceFactorSearchItem<Guid, string, Guid, string, System.DateTime, decimal, decimal, Guid?, string, EntityReference<Guid, string>, EntityReference<Guid, string>, UnitReference<Guid, string>, StatusReference<int, string, string>, string>>(Mapper.ConfigurationProvider).ToListAsync(cancellationToken);
			return IsSuccess();
		}
		#region Catch
		catch (ArgumentNullException ex)
		{
			// Argument errors raised while filtering are logged at Info level and returned as 400
			// with a format message.
			Logger.Info(ex, "فرمت داده ارسالی اشتباه است.");

			return BadRequest(new ApiResult(false, ApiResultStatusCode.BadRequest, "فرمت داده ارسالی اشتباه است."));
		}
		catch (ArgumentOutOfRangeException ex)
		{
			Logger.Info(ex, "فرمت داده ارسالی اشتباه است.");

			return BadRequest(new ApiResult(false, ApiResultStatusCode.BadRequest, "فرمت داده ارسالی اشتباه است."));
		}
		catch (Exception exp)
		{
			// Any other exception is logged as Fatal and returned as a 500 result.
			Logger.Fatal(exp);

			return InternalServerError(exp);
		}
		finally
		{
			Logger.Trace("پایان");

		}
		#endregion
		#endregion
	}

}
