using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Autofac.Extensions.DependencyInjection;
using Common;
using Common.Exceptions;
using Data.Repositories;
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
        private readonly IRepository<Symero.Apart.Domain.services.ServiceFactorItems> _serviceFactorItemsRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;




        readonly TimeZoneInfo _iranTimeZone;
        public ServiceFactorItemsController(IRepository<User> userRepository, IRepository<ServiceFactorItems> serviceFactorItemsRepository,
            IRepository<ServiceFactor> serviceFactorRepository)
        {
            _userRepository = userRepository;
            _serviceFactorItemsRepository = serviceFactorItemsRepository;
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
            _serviceFactorRepository = serviceFactorRepository;
        }

        [HttpGet("GetItems/{factorId}")]
        public async Task<IActionResult> GetAllByFactorIdFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {



            var userId = HttpContext.User.Identity.GetUserId();

            var User = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (User == null)
                return BadRequest(Translate.invalid_user_name);






            var FactorItem = await _serviceFactorItemsRepository.Table.Where(f => f.FactorId == factorId).ToListAsync(cancellationToken);

            if (FactorItem == null)
                throw new BadRequestException(Translate.invalid_factor_id);










            return Ok(FactorItem);
        }




        [HttpGet("GetLastItems/{factorId}")]
        public async Task<IActionResult> GetTheLastByFactorIdFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {



            var userId = HttpContext.User.Identity.GetUserId();

            var User = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (User == null)
                return BadRequest(Translate.invalid_user_name);






            var FactorItem = await _serviceFactorItemsRepository.Table.Where(f => (f.FactorId == factorId && f.IsLast == true)).ToListAsync(cancellationToken);

            if (FactorItem == null)
                throw new BadRequestException(Translate.invalid_factor_id);










            return Ok(FactorItem);
        }



        [HttpPost("CreateFactorItems")]
        public async Task<IActionResult> CreateFactorItemsServiceAsync(Models.Services.ServiceFactorItemsCreate factorItems, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var User = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (User == null)
                return BadRequest(Translate.invalid_user_name);


            var serviceFactor = await _serviceFactorRepository.TableNoTracking.FirstOrDefaultAsync(f => f.Id == factorItems.FactorId);
            if (serviceFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            DateTime utcNow = DateTime.UtcNow;


            DateTime iranTimeNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);


            var FactorItem = new ServiceFactorItems
            {
                FactorId = factorItems.FactorId,
                Items = factorItems.Items,
                IsLast = true,
                CreatedAtUtc = iranTimeNow,
                UpdatedAtUtc = null,
                IsDeleted = false,
                DeletedAtUtc = null,

            };



            await _serviceFactorItemsRepository.Table.Where(fi => fi.FactorId == factorItems.FactorId && fi.IsLast == true)
                .ExecuteUpdateAsync(fi => fi.SetProperty(p => p.IsLast, false), cancellationToken);
            var factor = await _serviceFactorItemsRepository.AddAsync(FactorItem, cancellationToken, true);




            return Ok(factor.Id);
        }




        [HttpPut("UpdateFactor/{factorId}")]
        public async Task<IActionResult> UpdateFactorItemsServiceAsync([FromRoute] Guid factorId, Models.Services.ServiceFactorItemsCreate factorItems, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var User = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (User == null)
                return BadRequest(Translate.invalid_user_name);


            var serviceFactor = await _serviceFactorRepository.TableNoTracking.FirstOrDefaultAsync(f => f.Id == factorItems.FactorId);
            if (serviceFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            var oldFactorItem = await _serviceFactorItemsRepository.Table.FirstOrDefaultAsync(fi => fi.FactorId == factorItems.FactorId && fi.IsLast == true);

            if (oldFactorItem != null)
            {
                oldFactorItem.IsLast = false;
                await _serviceFactorItemsRepository.UpdateAsync(oldFactorItem, cancellationToken, true);
            }



            DateTime utcNow = DateTime.UtcNow;


            DateTime iranTimeNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

            var FactorItem = new ServiceFactorItems
            {
                FactorId = factorItems.FactorId,
                Items = factorItems.Items,
                IsLast = true,
                CreatedAtUtc = iranTimeNow,
                UpdatedAtUtc = null,
                IsDeleted = false,
                DeletedAtUtc = null,

            };



            var factor = await _serviceFactorItemsRepository.AddAsync(FactorItem, cancellationToken, true);





            return Ok(factor.Id);
        }





        [HttpDelete("DeleteFactor/{factorId}")]
        public async Task<IActionResult> CancleFactorItemsServiceAsync([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var User = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);

            if (User == null)
                return BadRequest(Translate.invalid_user_name);




            var oldFactor = await _serviceFactorItemsRepository.Table.FirstOrDefaultAsync(f => f.Id == factorId, cancellationToken);
            if (oldFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);



            oldFactor.IsLast = false;
            await _serviceFactorItemsRepository.UpdateAsync(oldFactor, cancellationToken, true);


            var deleted = new Symero.Apart.Domain.services.ServiceFactorItems
            {
                FactorId = oldFactor.FactorId,

                Items = oldFactor.Items,

                IsLast = true,
                CreatedAtUtc = oldFactor.CreatedAtUtc,
                UpdatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone),

                IsDeleted = true,

                DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone)

            };


            var delet = await _serviceFactorItemsRepository.AddAsync(deleted, cancellationToken, true);
            return Ok(delet.Id);
        }
    }
}
