using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Sms;
using Entities;
using Symero.Apart.Presentation.Models.Sms;
using Microsoft.AspNetCore.Mvc;
using static System.Runtime.InteropServices.JavaScript.JSType;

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

        var messageList = _sendSmsRepository.Table
            .Join(_userRepository.Table,
                SendSms => SendSms.Reciver,
                users => users.UserName,
                (SendSms, users) => new
                {
                    SendSms,
                    users
                })

            .OrderByDescending(h => h.SendSms.CreatedAtUtc)
            .Select(h => new SendSmsPanelAdminRequestModel
            {
                FirstName=h.users.FirstName,
                LastName=h.users.LastName,
                Reciver=h.SendSms.Reciver,
                Message=h.SendSms.Message,
                CreatedAtUtc=h.SendSms.CreatedAtUtc
            }).ToList();

        
        return View("~/Views/Home/Sms/Sms.cshtml", messageList);
    }
}
