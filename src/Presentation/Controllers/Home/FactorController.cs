/*
 * Serves server-rendered pages and JSON results for service factors, which are orders with a user,
 * a category, an address or building, totals and a history of item snapshots. Reads go through the
 * factor repository with eager loading and hand results to Razor views through ViewBag. Writes
 * never edit item snapshots in place: each save or update attaches a fresh snapshot flagged IsLast
 * and soft-deletes the previous one, so the collection keeps a history. Every write stamps times
 * from one UtcNow reading converted to the Tehran zone, so all timestamps in a single request are
 * equal.
 */
using Asp.Versioning;
using Common.Exceptions;
using Entities;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Models.Services;

namespace Symero.Apart.Presentation.Controllers.Home
{
    [ApiVersion("1")]
    public class FactorController : Controller
    {
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<Domain.Building.Building> _buildingRepository;
        private readonly IRepository<AspNetUserAddress> _userAddressRepository;
        public FactorController(
            IRepository<User> userRepository,
            IRepository<ServiceFactor> serviceFactorRepository,
            IRepository<AspNetUserAddress> userAddressRepository,
            IRepository<Domain.Building.Building> buildingRepository)
        {
            _userRepository = userRepository;
            _serviceFactorRepository = serviceFactorRepository;
            // Resolved once per controller instance; each write action converts DateTime.UtcNow
            // through this zone, and the result is what gets stored in the CreatedAtUtc,
            // UpdatedAtUtc and DeletedAtUtc fields.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
            _userAddressRepository = userAddressRepository;
            _buildingRepository = buildingRepository;
        }

        #region GetAllFactors
        [HttpGet("home/factors")]
        public async Task<IActionResult> GetAllFactorsAsync(
            CancellationToken cancellationToken)
        {

            // Loads every factor with no filter on IsDeleted, so soft-deleted factors are listed
            // too. The filtered Include sorts each factor's item snapshots newest first, and the
            // factors themselves are ordered by most recent update.
            var factors = await _serviceFactorRepository.Table
                .Include(f => f.User)
                .Include(f => f.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc))
                .OrderByDescending(f => f.UpdatedAtUtc)
                .ToListAsync(cancellationToken);

            // The view reads the list from ViewBag rather than from a typed model.
            ViewBag.Factors = factors;
            return View("~/Views/Home/Factor/List.cshtml");
        }

        #endregion

        #region GetFactorById
        [HttpGet("home/factors/{id}")]
        public async Task<IActionResult> GetFactorByIdAsync(
            [FromRoute] Guid id,
            CancellationToken cancellationToken)
        {
            // The view later needs Category.Name and the user's names, so Category and User must
            // be included here or those dereferences would fail.
            var factor = await _serviceFactorRepository.Table
                .Include(f => f.Category)
                .Include(f => f.User)
                .Include(f => f.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc)) // Sorting subcollection here
                .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

            // A missing id produces a JSON message with a normal success result instead of the
            // detail view.
            if (factor == null)
                return Json(Translate.invalid_factor_id);

            var userAddress = await _userAddressRepository.Table
                .FirstOrDefaultAsync(p => p.Id == factor.AddressId);

            var building = await _buildingRepository.Table
                .FirstOrDefaultAsync(p => p.Id == factor.BuildingId);

            // Exactly one of the two lookups must succeed. A factor whose AddressId matches a user
            // address and whose BuildingId matches nothing shows the user address. If both match,
            // or neither does, the action returns invalid_address_id.
            string address;
            if (userAddress == null && building != null)
            {
                address = building.Address;
            }
            else if(userAddress != null && building == null)
            {
                address = userAddress.Address;
            }
            else
            {
                return Json(Translate.invalid_address_id);
            }

            // Flattens the factor into a display model. UserName joins first and last name with
            // one space, so "Ali" and "Rezaei" become "Ali Rezaei".
            var detailFactor = new ServiceFactorShow()
            {
                FactorId = factor.Id,
                UserName = factor.User.FirstName + " " + factor.User.LastName,
                TrackingId = factor.TrackingId,
                CategoryName = factor.Category.Name,
                Coupon = factor.Coupon,
                Address = address,
                Description = factor.Description,
                Details = factor.Details,
                Status = factor.Status,
                TotalFinal = factor.TotalFinal,
                TotalOriginal = factor.TotalOriginal,
                FactorItems = factor.FactorItems.ToList(),
                CreatedAtUtc = factor.CreatedAtUtc,
                UpdatedAtUtc = factor.UpdatedAtUtc,
                DeletedAtUtc = factor.DeletedAtUtc,
                IsDeleted = factor.IsDeleted,
            };

            ViewBag.detailFactor = detailFactor;
            return View("~/Views/Home/Factor/Show.cshtml");
        }
        #endregion

        #region createFactor

        public async Task<IActionResult> CreateFactorAsync(
            ServiceFactorCreateBySupportTeam factor,
            CancellationToken cancellationToken)
        {

            // Only renders the creation form; nothing is read from the bound factor or saved.
            return View("~/Views/Home/Factor/Create.cshtml");
        }

        #endregion

        #region saveFactor

        public async Task<IActionResult> SaveFactorAsync(
            ServiceFactorCreateBySupportTeam factor,
            CancellationToken cancellationToken)
        {
            DateTime UTCTime = DateTime.UtcNow;
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(UTCTime, _iranTimeZone);

            // New factors start with status "0" and exactly one item snapshot, which is marked
            // IsLast so that a later update can find it.
            var entity = new ServiceFactor()
            {
                UserId = factor.UserId,
                CategoryId = factor.CategoryId,
                AddressId = factor.AddressId,
                Coupon = factor.Coupon,
                Description = factor.Description,
                Details = factor.Details,
                TotalOriginal = factor.TotalOriginal,
                TotalFinal = factor.TotalFinal,
                Status = "0",
                CreatedAtUtc = iranTime,
                UpdatedAtUtc = iranTime,
                IsDeleted = false,
                DeletedAtUtc = null,
                FactorItems = new List<ServiceFactorItems>
                {
                    new ()
                    {
                        Items = factor.Items,
                        IsLast = true, // item ro ba in khat moshakhas mikonim
                        CreatedAtUtc = iranTime,
                        IsDeleted = false,
                    }
                }

            };

            try
            {
                // The id comes from the entity returned by AddAsync, so it reflects the key
                // assigned on insert.
                var newEntity = await _serviceFactorRepository.AddAsync(entity, cancellationToken);
                return Ok(newEntity.Id);
            }
            catch (DbUpdateException ex)
            {
                // InnerException may be null, in which case the bad request carries no message.
                return BadRequest(ex.InnerException?.Message);
            }
        }
        #endregion

        #region updateFactor
        public async Task<IActionResult> UpdateFactorAsync(
            [FromRoute] Guid id,
            ServiceFactorCreateBySupportTeam factor,
            CancellationToken cancellationToken)
        {
            // Reads the current row without tracking. The action then builds a separate entity
            // with the same Id and saves that entity instead of this copy.
            var oldFactor = await _serviceFactorRepository.TableNoTracking
                .Include(f => f.FactorItems)
                .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

            if (oldFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            DateTime UTCTime = DateTime.UtcNow;
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(UTCTime, _iranTimeZone);

            // Id, TrackingId, CreatedAtUtc and Status are carried over from the stored factor.
            // Every other field is replaced by the submitted values, and IsDeleted and
            // DeletedAtUtc are reset, which also revives a soft-deleted factor.
            var entity = new ServiceFactor()
            {
                Id = oldFactor.Id,
                TrackingId = oldFactor.TrackingId,
                UserId = factor.UserId,
                CategoryId = factor.CategoryId,
                AddressId = factor.AddressId,
                Coupon = factor.Coupon,
                Description = factor.Description,
                Details = factor.Details,
                TotalOriginal = factor.TotalOriginal,
                TotalFinal = factor.TotalFinal,
                CreatedAtUtc = oldFactor.CreatedAtUtc,
                UpdatedAtUtc = iranTime,
                IsDeleted = false,
                Status = oldFactor.Status,
                DeletedAtUtc = null,
                FactorItems = new List<ServiceFactorItems>
                {
                    new ()
                    {
                        Items = factor.Items,
                        IsLast = true, // item ro ba in khat moshakhas mikonim
                        CreatedAtUtc = iranTime,
                        IsDeleted = false,
                    }
                }
            };

            try
            {
                // Retires the current snapshot: it is soft-deleted, loses IsLast and is added to
                // the new entity's collection, so a single UpdateAsync call saves both snapshots.
                // After this step only the snapshot created in this request has IsLast true.
                var oldFactorItem = oldFactor.FactorItems.FirstOrDefault(fi => fi.IsLast);
                if (oldFactorItem != null)
                {
                    oldFactorItem.IsDeleted = true;
                    oldFactorItem.IsLast = false;
                    oldFactorItem.DeletedAtUtc = iranTime;
                    entity.FactorItems.Add(oldFactorItem);
                }
                await _serviceFactorRepository.UpdateAsync(entity, cancellationToken);

                // Returns the id read from the database, which equals the route id.
                return Ok(oldFactor.Id);
            }
            catch (DbUpdateException ex)
            {
                return BadRequest(ex.InnerException?.Message);
            }
        }

        #endregion

        #region deleteFactor

        public async Task<IActionResult> DeleteFactorAsync(
            [FromRoute] Guid id,
            CancellationToken cancellationToken)
        {
            // Loads the factor together with its snapshots so the newest snapshot can be flagged
            // in the same save.
            var oldFactor = await _serviceFactorRepository.TableNoTracking
                .Include(f => f.FactorItems)
                .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

            if (oldFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);

            DateTime UTCTime = DateTime.UtcNow;
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(UTCTime, _iranTimeZone);

            // Status "-1" marks a deleted factor, in contrast to the initial "0". The row stays in
            // place and is only soft-deleted.
            oldFactor.Status = "-1";
            oldFactor.UpdatedAtUtc = iranTime;
            oldFactor.IsDeleted = true;
            oldFactor.DeletedAtUtc = iranTime;

            // Chooses the snapshot with the latest CreatedAtUtc rather than the one flagged
            // IsLast, and leaves IsLast unchanged. Older snapshots keep their own deleted state.
            var oldFactorItem = oldFactor.FactorItems
                .OrderByDescending(fi => fi.CreatedAtUtc)
                .FirstOrDefault();
            if (oldFactorItem != null)
            {
                oldFactorItem.IsDeleted = true;
                oldFactorItem.DeletedAtUtc = iranTime;
            }

            try
            {
                // Saves the factor and its modified snapshot together.
                await _serviceFactorRepository.UpdateAsync(oldFactor, cancellationToken);
                return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Only concurrency failures are turned into a JSON failure, with the exception
                // text appended to the message. Any other exception from the save propagates out
                // of the action.
                return Json(new { success = false, message = "خطایی رخ داده است. با پشتیبانی تماس بگیرید." + ex.Message });
            }
        }

        #endregion

    }
}
