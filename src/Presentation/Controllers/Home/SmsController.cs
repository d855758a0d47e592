/*
 * Admin page listing sent SMS messages newest first, joined to the users whose UserName equals the
 * message's Reciver so that each row shows the recipient's name.
 */
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Sms;
using Entities;
using Symero.Apart.Presentation.Models.Sms;
using Microsoft.AspNetCore.Mvc;

namespace Symero.Apart.Presentation.Controllers.Home;

public class SmsController : Controller
{

    private readonly IRepository<User> _userRepository;
    private readonly IRepository<SendSms> _sendSmsRepository;

    public SmsController(IRepository<User> userRepository, IRepository<SendSms> sendSmsRepository)
    {
        _userRepository = userRepository;
        _sendSmsRepository = sendSmsRepository;
    }

    [HttpGet("home/sms")]
    public async Task<IActionResult> sms() {

        // Inner join: a message whose Reciver matches no UserName is left out, and a username
        // shared by two users would list the message twice. The query runs with the synchronous
        // ToList, so the request thread waits on the database.
        var messageList = _sendSmsRepository.Table
            .Join(_userRepository.Table,
                sms => sms.Reciver,
                user => user.UserName,
                (sms, user) => new
                {
                    sms,
                    user
                })

            .OrderByDescending(h => h.sms.CreatedAtUtc)
            .Select(h => new SendSmsPanelAdminRequestModel
            {
                FirstName=h.user.FirstName,
                LastName=h.user.LastName,
                Reciver=h.sms.Reciver,
                Message=h.sms.Message,
                CreatedAtUtc=h.sms.CreatedAtUtc
            }).ToList();

        
        // The view's model is the list of projected rows, not the SendSms entities.
        return View("~/Views/Home/Sms/Sms.cshtml", messageList);
    }
}
