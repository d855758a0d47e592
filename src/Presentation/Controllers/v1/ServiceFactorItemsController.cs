/*
 * Serves versioned item lists for service factors over HTTP. Each write adds a new
 * ServiceFactorItems row instead of editing one, and the row with IsLast true is the current
 * version for its factor. Every action first looks up the caller from the claims identity and
 * returns 400 with a translated message when no matching user exists. Create and update check that
 * the ServiceFactor exists, clear IsLast on the factor's current rows, then insert a fresh row
 * marked IsLast. Delete copies a chosen row into a new IsLast row flagged IsDeleted, so earlier
 * rows stay in the table.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Autofac.Extensions.DependencyInjection;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebFramework.Api;
using System.Net.Mail;
using System.Threading.Tasks.Dataflow;
using Microsoft.AspNetCore.Identity;
using Symero.Apart.Domain.services;
using System.Net.Http;
using System.Text.Json;
using Symero.Apart.Domain.Translation;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using Microsoft.JSInterop;
using System.Drawing.Imaging;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.Loader;
using Asp.Versioning;
using Symero.Apart.Domain.Base;

namespace Symero.Apart.Presentation.Controllers.v1
{
    public class ServiceFactorItemsController : BaseController
    {
        private readonly IRepository<ServiceFactorItems> _serviceFactorItemsRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;

        /// <summary>
        /// This is resolved once per controller instance and used to stamp rows with Tehran local
        /// time.
        /// </summary>
        readonly TimeZoneInfo _iranTimeZone;
        public ServiceFactorItemsController(IRepository<User> userRepository, IRepository<ServiceFactorItems> serviceFactorItemsRepository,
            IRepository<ServiceFactor> serviceFactorRepository)
        {
            _userRepository = userRepository;
            _serviceFactorItemsRepository = serviceFactorItemsRepository;
            // This uses the IANA id. FindSystemTimeZoneById throws TimeZoneNotFoundException when
            // the host cannot resolve it, and then this controller cannot be constructed.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
            _serviceFactorRepository = serviceFactorRepository;
        }

        [HttpGet("GetItems/{factorId}")]
        public async Task<IActionResult> GetAllByFactorIdFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {

            var userId = HttpContext.User.Identity.GetUserId();

            // The lookup compares the string form of each user's Guid Id with the claim value, so
            // the claim must hold the same textual format. A missing or unmatched id leads to the
            // 400 below.
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (user == null)
                return BadRequest(Translate.invalid_user_name);

            // This returns every version for the factor, including rows no longer last and rows
            // flagged IsDeleted. A factor with no rows yields an empty list.
            var factorItems = await _serviceFactorItemsRepository.Table.Where(f => f.FactorId == factorId).ToListAsync(cancellationToken);

            if (factorItems == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            return Ok(factorItems);
        }

        [HttpGet("GetLastItems/{factorId}")]
        public async Task<IActionResult> GetTheLastByFactorIdFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {

            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (user == null)
                return BadRequest(Translate.invalid_user_name);

            // This keeps only IsLast rows, which are the current versions written by the actions
            // below. The result can include a row flagged IsDeleted.
            var factorItems = await _serviceFactorItemsRepository.Table.Where(f => (f.FactorId == factorId && f.IsLast == true)).ToListAsync(cancellationToken);

            if (factorItems == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            return Ok(factorItems);
        }

        [HttpPost("CreateFactorItems")]
        public async Task<IActionResult> CreateFactorItemsServiceAsync(Models.Services.ServiceFactorItemsCreate factorItems, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (user == null)
                return BadRequest(Translate.invalid_user_name);


            // The factor id comes from the request body. This lookup only checks that the
            // ServiceFactor exists; nothing from it is copied into the new row.
            var serviceFactor = await _serviceFactorRepository.TableNoTracking.FirstOrDefaultAsync(f => f.Id == factorItems.FactorId);
            if (serviceFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            // For example, 12:00 UTC becomes 15:30 in Tehran (UTC+3:30), and that local value is
            // what CreatedAtUtc stores.
            DateTime iranTimeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);


            var factorItem = new ServiceFactorItems
            {
                FactorId = factorItems.FactorId,
                Items = factorItems.Items,
                IsLast = true,
                CreatedAtUtc = iranTimeNow,
                UpdatedAtUtc = null,
                IsDeleted = false,
                DeletedAtUtc = null,

            };

            // ExecuteUpdateAsync issues one set-based UPDATE in the database without loading or
            // tracking entities. Because it runs before the insert, only older rows lose IsLast
            // and the new row keeps it.
            await _serviceFactorItemsRepository.Table.Where(fi => fi.FactorId == factorItems.FactorId && fi.IsLast == true)
                .ExecuteUpdateAsync(fi => fi.SetProperty(p => p.IsLast, false), cancellationToken);
            // The new row's Id is returned so the client can refer to this version.
            var addedItem = await _serviceFactorItemsRepository.AddAsync(factorItem, cancellationToken);

            return Ok(addedItem.Id);
        }

        [HttpPut("UpdateFactor/{factorId}")]
        public async Task<IActionResult> UpdateFactorItemsServiceAsync([FromRoute] Guid factorId, Models.Services.ServiceFactorItemsCreate factorItems, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (user == null)
                return BadRequest(Translate.invalid_user_name);


            // As in create, the version written belongs to the FactorId in the body.
            var serviceFactor = await _serviceFactorRepository.TableNoTracking.FirstOrDefaultAsync(f => f.Id == factorItems.FactorId);
            if (serviceFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            // This loads the tracked current row so it can be saved through the repository. Unlike
            // the bulk update in create, only the first IsLast row found is cleared.
            var oldFactorItem = await _serviceFactorItemsRepository.Table.FirstOrDefaultAsync(fi => fi.FactorId == factorItems.FactorId && fi.IsLast == true);

            if (oldFactorItem != null)
            {
                oldFactorItem.IsLast = false;
                await _serviceFactorItemsRepository.UpdateAsync(oldFactorItem, cancellationToken);
            }

            // The timestamp and new row follow the same pattern as create.
            DateTime iranTimeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);

            var factorItem = new ServiceFactorItems
            {
                FactorId = factorItems.FactorId,
                Items = factorItems.Items,
                IsLast = true,
                CreatedAtUtc = iranTimeNow,
                UpdatedAtUtc = null,
                IsDeleted = false,
                DeletedAtUtc = null,

            };

            var addedItem = await _serviceFactorItemsRepository.AddAsync(factorItem, cancellationToken);

            return Ok(addedItem.Id);
        }

        [HttpDelete("DeleteFactor/{factorId}")]
        public async Task<IActionResult> CancleFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (user == null)
                return BadRequest(Translate.invalid_user_name);

            // The route value is matched against the item row's own Id, not its FactorId, so
            // clients pass a version id here.
            var oldFactorItem = await _serviceFactorItemsRepository.Table.FirstOrDefaultAsync(f => f.Id == factorId, cancellationToken);
            if (oldFactorItem == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            // IsLast is cleared on the chosen row first, so it no longer reads as current once the
            // marker row is added.
            oldFactorItem.IsLast = false;
            await _serviceFactorItemsRepository.UpdateAsync(oldFactorItem, cancellationToken);


            // The marker copies the items and the original creation time, so the removed content
            // stays readable. IsDeleted and the two timestamps record when it was removed. Each
            // ConvertTimeFromUtc call reads the clock separately, so UpdatedAtUtc and DeletedAtUtc
            // can differ slightly.
            var deleted = new ServiceFactorItems
            {
                FactorId = oldFactorItem.FactorId,

                Items = oldFactorItem.Items,

                IsLast = true,
                CreatedAtUtc = oldFactorItem.CreatedAtUtc,
                UpdatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone),

                IsDeleted = true,

                DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone)

            };


            var deletedItem = await _serviceFactorItemsRepository.AddAsync(deleted, cancellationToken);
            // This returns the marker's new Id, not the id that was passed in.
            return Ok(deletedItem.Id);
        }
    }
}
