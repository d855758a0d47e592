/*
 * Drives a service request (factor) through its numbered states by adding ServiceFactorStatus
 * history rows. A user accepts one expert's offer (2 to 3), the expert closes the work (3 to 4)
 * and a bill is created and sent, or the expert withdraws (3 to 0). Each change marks the current
 * latest row as no longer last, adds a new latest row for the new state and copies the state onto
 * the factor itself. Read endpoints show the competing experts and the payment link. Every action
 * sends its exception text to a notification before rethrowing it or turning it into a 400
 * response.
 */
using Asp.Versioning;
using Common.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Services.PushNotification;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Services.ShortLink;
using WebFramework.Api;
using Entities;
using Symero.Apart.Domain.Worker;
using System.Linq.Expressions;
using Common;
using NetTopologySuite.Geometries;


namespace Symero.Apart.Presentation.Controllers.v1
{
    public partial class ServiceFactorController : BaseController
    {
        /// <summary>
        /// Step 3: the factor's owner chooses one expert among those whose latest row is in status
        /// 2.
        /// </summary>
        [HttpPost("User/AcceptOneOFWorkerFromUser")]
        [SwaggerOperation(Summary = "تایید یکی از متخصص ها توسط کاربر - 3")]
        public async Task AcceptWorkerByUserAsync(AcceptOneOfWorkerFromUser data, CancellationToken cancellationToken)
        {
            try
            {
                // Identity check shared by the actions below: an id with no matching user is
                // rejected with a user-restriction error.
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                if (user == null) throw new BadRequestException(Translate.user_restrictions);
            

                // یافتن وضعیت فاکتور بر اساس فاکتور و شماره کارگر
                var factorStatus = await _serviceFactorStatusRepository.Table.Include(f => f.Worker).Where(f => f.FactorId == data.factorId && f.Worker.Id == data.workerId && f.Status == "2" && f.IsTheLast == true && f.Factor.UserId == user.Id).FirstOrDefaultAsync(cancellationToken);

                // اگر فاکتور وجود دارد، آن را به روز کنید
                if (factorStatus == null) throw new BadRequestException(Translate.invalid_factor_status);

                // The current row stops being the latest before the new row is added, so only one
                // row per factor and worker is marked latest.
                factorStatus.IsTheLast = false;
                await _serviceFactorStatusRepository.UpdateAsync(factorStatus, cancellationToken);

                // Category and User are loaded for the notification text below.
                var factor = await _serviceFactorRepository.Table
                    .Include(f => f.Category).Include(f => f.User).Where(f => f.Id == data.factorId).OrderByDescending(f => f.UpdatedAtUtc).FirstOrDefaultAsync(cancellationToken);


                if (factor != null && factorStatus != null)
                {
                    // The same entity is changed in place and added again with a cleared Id,
                    // giving a new history row with status 3 and the same factor and worker. The
                    // row saved above keeps status 2 and IsTheLast false.
                    factorStatus.Status = "3";
                    factorStatus.Id = Guid.Empty;
                    // New history rows are timestamped in Iran local time, although the field is
                    // named CreatedAtUtc.
                    factorStatus.CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
                    factorStatus.IsTheLast = true;
                    await _serviceFactorStatusRepository.AddAsync(factorStatus, cancellationToken);

                    factor.Status = "3"; // تغییر وضعیت فاکتور
                    await _serviceFactorRepository.UpdateAsync(factor, cancellationToken);

                    var employerName = factor.User.FirstName + " " + factor.User.LastName;
                    var workerText = $" فاکتور شما در زمینه {factor.Category.Name} توسط کارفرما {employerName} قبول شد .";
                    var workerTitle = "قبول درخواست توسط کارفرما";

                    // The chosen expert is told both by push and by a stored notification,
                    // addressed by the expert's user id.
                    await _pushNotificationService.SendNotificationToUserAsync(factorStatus.Worker.UserId, workerTitle, workerText);

                    await _notificationService.CreateNotificationAsync(factorStatus.Worker.UserId, workerTitle, workerText);
                    return;
                }
                else
                {
                    throw new BadRequestException(Translate.invalid_factor_id);
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to a notification for the fixed id 2959 and is then
                // rethrown unchanged.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Step 4: the expert closes the accepted work. The factor moves to status 4, an unpaid
        /// bill for TotalFinal is created and the customer gets an SMS with a payment short link.
        /// </summary>
        [HttpPost("Worker/ClosedFactor")]
        [SwaggerOperation(Summary = "بستن فاکتور و ارسال پیامک پرداخت برای کاربر - 4")]
        public async Task<IActionResult> AcceptWorkerFactorByUserAsync(CloseFactorFromWorker data, CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                if (user == null) throw new BadRequestException(Translate.user_restrictions);


                var factor = await _serviceFactorRepository.Table
                    .Include(p => p.Category)
                    .Include(p => p.User)
                    .Where(f => f.Id == data.factorId).FirstOrDefaultAsync(cancellationToken);

                // A factor with both totals at zero cannot be closed.
                if (factor.TotalFinal == 0 && factor.TotalOriginal == 0)
                    throw new BadRequestException("امکان بستن فاکتور نیست ، مبلغ نهایی صفر است");


                // یافتن وضعیت فاکتور بر اساس فاکتور و شماره کارگر
                var factorStatus = await _serviceFactorStatusRepository.Table
                    .Include(p => p.Worker)
                    .Include(p => p.Worker.User)
                    .Where(f => f.FactorId == data.factorId && f.Worker.UserId == user.Id && f.Status == "3" && f.IsTheLast == true).FirstOrDefaultAsync(cancellationToken);

                if (factorStatus == null) throw new BadRequestException(Translate.invalid_factor_status);

                // Moves the latest-row mark: the status-3 row is saved as no longer last before
                // its copy is added with status 4.
                factorStatus.IsTheLast = false;
                await _serviceFactorStatusRepository.UpdateAsync(factorStatus, cancellationToken);

                // اگر فاکتور وجود دارد، آن را به روز کنید
                if (factor != null && factorStatus != null)
                {
                    factorStatus.Status = "4";
                    factorStatus.Id = Guid.Empty;
                    factorStatus.CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
                    factorStatus.IsTheLast = true;
                    await _serviceFactorStatusRepository.AddAsync(factorStatus, cancellationToken);

                    factor.Status = "4";
                    await _serviceFactorRepository.UpdateAsync(factor, cancellationToken);


                    // زمان ایران
                    DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);


                    // One bill per factor and user: if one already exists an exception is thrown,
                    // though by then the status rows above have been written.
                    var paymentCount = await _userPaymentRepository.Table.Where(p => p.UserId == factor.UserId && p.FactorId == data.factorId).CountAsync();
                    if (paymentCount > 0)
                        throw new BadRequestException("مبلغ فاکتور برای کاربر ثبت شده است");

                    // PayBy.City and the ServicePayment source tag this bill. Its DisplayId,
                    // assigned on insert, is what the short link below carries.
                    var addUserPayment = await _userPaymentRepository.AddAsync(new UserPayment
                    {
                        FactorId = data.factorId,
                        IsPaid = false,
                        UserId = factor.UserId,
                        Amount = factor.TotalFinal,
                        UserPaymentSource = UserPaymentSource.ServicePayment,
                        PayBy = PayBy.City,
                        CreatedAtUtc = iranTime

                    });

                    // The SMS is tied to the factor's address when it has one, otherwise to its
                    // building, otherwise to null.
                    Guid? addressOrBuildingId = null;                                         
                            
                    if (factor.AddressId != null)
                        addressOrBuildingId = factor.AddressId;
                    else if (factor.BuildingId != null)  
                        addressOrBuildingId = factor.BuildingId;
                        
                    // The amount in the text is cut to an int; for example, 250000.9 shows as
                    // 250000.
                    string text = $"یک صورتحساب جدید به مبلغ {(int)factor.TotalFinal} با عنوان هزینه خدمات ثبت شده است .\n{_shortLinkService.getShortLinkFromUserPayment(addUserPayment.DisplayId)}";
                    // The SMS goes to the customer's UserName and carries the short link to
                    // ShortLinkPay.
                    await _smsSender.SendAsync(factor.UserId, "ServiceFactor", factor.User.UserName, text, addressOrBuildingId.ToString());


                    var userText = $"یک صورتحساب جدید به مبلغ {(int)factor.TotalFinal} با عنوان هزینه خدمات در زمینه {factor.Category.Name} ثبت شده است ";
                    var userTitle = "پرداخت هزینه";
                    
                    
                    await _pushNotificationService.SendNotificationToUserAsync(factor.UserId, userTitle, userText);
                    await _notificationService.CreateNotificationAsync(factor.UserId, userTitle, userText);
                    

                    return Ok();
                }
                else
                {
                    throw new BadRequestException(Translate.invalid_factor_id);
                }
            }
            catch (Exception ex)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
                // Unlike the void actions, errors here become a 400 response carrying the
                // exception message.
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// An accepted expert withdraws. The factor goes back to status 0 so it is open again.
        /// </summary>
        [HttpPost("Worker/RejectFactorFromWorker")]
        [SwaggerOperation(Summary = "رد کردن درخواست از طرف متخصص - 0")]
        public async Task RejectWorkByWorkerAsync(Guid factorId, CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                if (user == null) throw new BadRequestException(Translate.user_restrictions);


                // یافتن آخرین وضعیت فاکتور
                var factorStatus = await _serviceFactorStatusRepository.Table
                    .Where(f => f.FactorId == factorId && f.Worker.UserId == user.Id).OrderByDescending(f => f.CreatedAtUtc).FirstOrDefaultAsync(cancellationToken);

                // The null-conditional also rejects the case where the expert has no row for this
                // factor.
                if (factorStatus?.Status != "3") throw new BadRequestException(Translate.invalid_factor_status);

                factorStatus.IsTheLast = false;
                // ExecuteUpdateAsync runs straight in the database and bypasses the tracked
                // entity, which already has IsTheLast false.
                await _serviceFactorStatusRepository.UpdateAsync(factorStatus, cancellationToken);
                // The request goes back to new, so no expert's earlier row stays the latest.
                await _serviceFactorStatusRepository.Table.Where(f => f.FactorId == factorId && f.IsTheLast == true)
                    .ExecuteUpdateAsync(f => f.SetProperty(p => p.IsTheLast, false), cancellationToken);

                var factor = await _serviceFactorRepository.Table.Where(f => f.Id == factorId).OrderByDescending(f => f.UpdatedAtUtc)
                    .FirstOrDefaultAsync(cancellationToken);

                // اگر فاکتور وجود دارد، آن را به روز کنید
                if (factor != null && factorStatus != null)
                {
                    // The withdrawing expert's row becomes the new latest row, with status 0.
                    factorStatus.Status = "0";
                    factorStatus.Id = Guid.Empty;
                    factorStatus.CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
                    factorStatus.IsTheLast = true;
                    await _serviceFactorStatusRepository.AddAsync(factorStatus, cancellationToken);

                    factor.Status = "0"; // تغییر وضعیت فاکتور
                    await _serviceFactorRepository.UpdateAsync(factor, cancellationToken);

                    return;
                }
                else
                {
                    throw new BadRequestException(Translate.invalid_factor_id);
                }
            }
            catch (Exception ex)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// For the factor's owner: finds the latest row, then lists every latest row in that same
        /// status together with its worker and the worker's user. For example, when three experts
        /// each have a latest row in status 2, all three are returned.
        /// </summary>
        [HttpGet("User/ListAcceptedFromWorker/{factorId}")]
        [SwaggerOperation(Summary = "مشاهده تمامی متخصصانی که این فاکتور ها یا درخواست را قبول کرده اند ")]
        public async Task<IActionResult> GetAllRequestsByWorkId([FromRoute] Guid factorId, CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                if (user == null) throw new BadRequestException(Translate.user_restrictions);


                // The owner filter makes another user's factor come back as an empty list.
                var lastFactorStatus = await _serviceFactorStatusRepository.Table
                    .Where(s => s.FactorId == factorId && s.IsTheLast == true && s.Factor.UserId == user.Id)
                    .OrderByDescending(w => w.CreatedAtUtc).FirstOrDefaultAsync();


                if (lastFactorStatus != null)
                {
                    var data = await _serviceFactorStatusRepository.Table.Include(p => p.Worker)
                        .Include(p => p.Worker.User)
                        .Where(s => s.FactorId == factorId && s.Status == lastFactorStatus.Status && s.IsTheLast == true).ToListAsync();

                    return Ok(data);
                }
                else
                {
                    // An empty list rather than an error when the factor has no latest row.
                    return Ok(new List<ServiceFactorStatus>());
                }

            }
            catch (Exception exp)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", exp.ToString());
                return BadRequest(exp.Message);
            }
        }

        
        /// <summary>
        /// Returns the payment short link for the signed-in user's bill on this factor, which
        /// exists only after the factor is closed.
        /// </summary>
        [HttpGet("User/Request/Payment/{factorId}")]
        [SwaggerOperation(Summary = "نمایش جزییات پرداخت برای کاربر و متخصص")]
        public async Task<IActionResult> GetPaymentLinkForUser(Guid factorId,CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);


                var factor = await _serviceFactorRepository.Table.Where(p=>p.Id == factorId).FirstOrDefaultAsync();

                // The status is parsed as an integer and must be 4; a value that is not a number
                // throws and becomes a 400 response.
                if (int.Parse(factor.Status) != 4)
                    throw new BadRequestException("فاکتور باید از سمت کارفرما بسته شود");

                var payment = await _userPaymentRepository.TableNoTracking.Where(p=>p.UserId == user.Id && p.FactorId == factorId).FirstOrDefaultAsync();

                // The link is built from the bill's DisplayId, the same value carried in the SMS.
                var data = _shortLinkService.getShortLinkFromUserPayment(payment.DisplayId);
                return Ok(data);
            }
            catch (Exception exp)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", exp.ToString());
                return BadRequest(exp.Message);
            }
        }
        
        /// <summary>
        /// Returns the signed-in user's bill for this factor with its Factor included, or 400 when
        /// no bill was created.
        /// </summary>
        [HttpGet("Request/Payment/{factorId}")]
        [SwaggerOperation(Summary = "نمایش لینک پرداخت برای کاربر")]
        public async Task<IActionResult> StatusFactorForPayment(Guid factorId,CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);

                var data = await _userPaymentRepository.TableNoTracking.Include(p=>p.Factor).FirstOrDefaultAsync(p => p.FactorId == factorId && p.UserId == user.Id);
                if(data != null)
                    return Ok(data);
                else
                    return BadRequest("فاکتوری ایجاد نشده");
            }
            catch (Exception exp)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", exp.ToString());
                return BadRequest(exp.Message);
            }
        }

    }


}
