/*
 * Lets the signed-in user list, create and remove SMS sending allowances, which are stored as
 * SendSmsAllowance records per building. Every action first looks up the caller's User row from
 * the identity's user id and returns BadRequest if no row matches. Creating an allowance requires
 * that the user manages the given building and that no allowance exists yet for that user and
 * building. Deleting finds the record by the same user and building pair, with the building taken
 * from the route.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebFramework.Api;
using Symero.Apart.Presentation.Models;
using Symero.Apart.Presentation.Models.Sms;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Package;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Data;
using Symero.Apart.Domain.Sms;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class SendSmsAllowanceController : BaseController
    {
        private readonly IRepository<User> _userRepository;
        /// <summary>
        /// Resolved once in the constructor; FindSystemTimeZoneById throws if the host has no zone
        /// with this id, so the controller cannot be built on such a host.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<BuildingManager> _buildingManagerRepository;
        private readonly IRepository<SendSmsAllowance> _sendSmsAllowanceRepository;

        public SendSmsAllowanceController(
            IRepository<User> userRepository, 
            IRepository<Building> buildingRepository,
            IRepository<BuildingManager> buildingManagerRepository,
            IRepository<SendSmsAllowance> sendSmsAllowanceRepository)
        {
            _userRepository = userRepository;
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
            _buildingRepository = buildingRepository;
            _buildingManagerRepository = buildingManagerRepository;
            _sendSmsAllowanceRepository = sendSmsAllowanceRepository;
        }
        [HttpGet]
        public async Task<IActionResult> GetByManagerIAsync(CancellationToken cancellationToken)
        {
            string userId = this.HttpContext.User.Identity.GetUserId();

            // The claim value is text, so the match compares against the string form of each
            // user's Id.
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }

            // Returns the user's allowances for all buildings, or an empty list when there are
            // none.
            var sendSmsAllowance = await _sendSmsAllowanceRepository.TableNoTracking.Where(s => s.UserId == user.Id).ToListAsync();

            return Ok(sendSmsAllowance);
        }

       
        [HttpPost]
        public async Task<IActionResult> CreateSendSmsAllowanceAsync([FromForm] SmsAllowance data, CancellationToken cancellationToken)
        {
            string userId = this.HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }

            // Only a manager of data.buildingId passes; a user who manages other buildings but not
            // this one is rejected.
            var manager = await _buildingManagerRepository.TableNoTracking.FirstOrDefaultAsync(e => e.UserId == user.Id && e.BuildingId == data.buildingId, cancellationToken);
            if (manager == null)
            {
                return BadRequest(Translate.invalid_manager);
            }

            // A second allowance for the same user and building throws BadRequestException instead
            // of returning a result, so this response comes from whatever handles that exception.
            var existingAllowance = await _sendSmsAllowanceRepository.TableNoTracking.FirstOrDefaultAsync(s => s.UserId == user.Id && s.BuildingId == data.buildingId, cancellationToken);
            if(existingAllowance!=null)
                throw new BadRequestException( Translate.alert_send_sms_is_exist);

            // Tehran wall-clock time derived from the current UTC instant, used below as the
            // creation time.
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            var modelAdd = new SendSmsAllowance
            {
                BuildingId = data.buildingId,
                UserId = user.Id,
                Action = data.action,
                CreatedAtUtc = now,
                DeletedAtUtc = null,
                IsDeleted = false
            };
            // Any failure from AddAsync, such as a database error, becomes BadRequest carrying the
            // inner exception's message, which is null when there is no inner exception.
            try
            {
                var result = await _sendSmsAllowanceRepository.AddAsync(modelAdd,  cancellationToken);
                return Ok(result);
            }
            catch (Exception ex)
            {
                string errormessage = ex.InnerException?.Message;

                return BadRequest(errormessage);
            }
        }

        [HttpDelete("{buildingId}")]
        public async Task<IActionResult> DeleteFactorServiceAsync([FromRoute] Guid buildingId,
            CancellationToken cancellationToken)
        {
            string userId = this.HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId,
                cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }

            // Uses the same user and building pair that creation keeps unique, so at most one
            // match is expected.
            var modelForDelete =await _sendSmsAllowanceRepository.TableNoTracking
                .Where(b => b.UserId == user.Id && b.BuildingId == buildingId)
                .FirstOrDefaultAsync();
            if (modelForDelete == null)
            {
                return BadRequest(Translate.invalid_manager);
            }
            await _sendSmsAllowanceRepository.DeleteAsync(modelForDelete, cancellationToken);

            // Answers 200 with no body once DeleteAsync completes.
            return Ok();
        }
    }
}
