/*
 * Handles admin sign-in through the session: the GET action shows the Login view, and the POST
 * action checks the submitted pair and on a match stores the username under the "UserSession" key.
 * Logout removes that key, which is the only state the actions share.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Symero.Apart.Presentation.Controllers;

public class AdminController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return View("Login");

    }

    [HttpPost]
    public IActionResult Login(string username, string password)
    {
        // Only the two literal username and password pairs are accepted, compared exactly and
        // case-sensitively.
        if (username == "adminuser" && password == "ADMIN_PASSWORD_PLACEHOLDER")
        {
            // نشست یا کوکی را ذخیره کنید
            HttpContext.Session.SetString("UserSession", username);
            return RedirectToAction("Index","Home"); // بعد از ورود موفق
        }
        else if (username == "usertest" && password == "TEST_PASSWORD_PLACEHOLDER")
        {
            // نشست یا کوکی را ذخیره کنید
            HttpContext.Session.SetString("UserSession", username);
            return RedirectToAction("Index","Home"); // بعد از ورود موفق
        }
        else
        {
            // A failed attempt answers with status 200 and a text message, so a client has to read
            // the body to tell failure from success.
            return Ok("نام کاربری یا رمز عبور نادرست است");
        }
    }

    public IActionResult Logout()
    {
        // Removing a key that is not present leaves the session unchanged, so Logout also works
        // without a prior Login.
        HttpContext.Session.Remove("UserSession");
        return RedirectToAction("Index", "Home");
    }
}
