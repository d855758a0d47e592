/*
 * Checks the profile endpoint over HTTP: the debt total it reports, validation of the national
 * code on update, and the upload, resize, serving and removal of a profile picture. Payments are
 * seeded through the repository in a fresh scope. The Png helper builds the image bytes that the
 * other test classes also upload.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Payments;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class ProfileTests(AppFixture app)
{
    /// <summary>
    /// Of the seeded rows, only the unpaid 250000 counts. The paid 70000 and the soft-deleted 90000
    /// do not, so totalDebts is 250000. With no upload, the picture address points to the default
    /// picture.
    /// </summary>
    [Fact]
    public async Task ProfileShowsTheUnpaidTotalWithoutSoftDeletedPayments()
    {
        var client = await app.SignInAsync("00989120000011");
        // The profile id is the user id, and it is used below as UserPayment.UserId.
        var id = (int)(await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile")))["id"];
        using (var scope = app.Services.CreateScope())
        {
            var payments = app.Service<IRepository<UserPayment>>(scope);
            await payments.AddAsync(new UserPayment { UserId = id, Amount = 250000, IsPaid = false });
            await payments.AddAsync(new UserPayment { UserId = id, Amount = 70000, IsPaid = true });
            await payments.AddAsync(new UserPayment { UserId = id, Amount = 90000, IsPaid = false, IsDeleted = true });
        }

        var profile = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile"));
        Assert.Equal(250000m, (decimal)profile["totalDebts"]);
        Assert.EndsWith("DefaultProfilePicure-Male.jpg", (string)profile["profilePictureAddress"]);
    }

    [Fact]
    public async Task ProfileUpdateChecksTheNationalCode()
    {
        var client = await app.SignInAsync("00989120000012");
        var update = new { firstName = "مریم", lastName = "احمدی", gender = 2, nationalCode = "0012345678" };

        // The two codes differ only in their last digit. The first is refused and nothing is
        // saved. The second is accepted, and both the name and the code are then stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("api/v1/Profile", update)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("api/v1/Profile", update with { nationalCode = "0012345679" })).StatusCode);

        var profile = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile"));
        Assert.Equal("مریم", (string)profile["firstName"]);
        Assert.Equal("0012345679", (string)profile["nationalCode"]);
    }

    /// <summary>
    /// A 1600x900 upload is served as 800x450, half each side, so the 16:9 ratio is kept. The
    /// returned address is fetched relative to the site root.
    /// </summary>
    [Fact]
    public async Task ProfilePictureIsResizedServedAndRemoved()
    {
        var client = await app.SignInAsync("00989120000013");
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Png(1600, 900)), "file", "me.png" } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/v1/Profile/UploadProfilePicture", form)).StatusCode);

        var address = (string)(await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile")))["profilePictureAddress"];
        var picture = await client.GetAsync("/" + address);
        Assert.Equal(HttpStatusCode.OK, picture.StatusCode);
        using (var image = System.Drawing.Image.FromStream(await picture.Content.ReadAsStreamAsync()))
            Assert.Equal((800, 450), (image.Width, image.Height));

        using var text = new MultipartFormDataContent { { new ByteArrayContent("x"u8.ToArray()), "file", "me.txt" } };
        // A text file sent as the picture is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/v1/Profile/UploadProfilePicture", text)).StatusCode);

        // Deleting the picture makes its old address return 404, while the default picture stays
        // served.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/profilePicture")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/" + address)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/storage/Content/defaults/DefaultProfilePicure-Male.jpg")).StatusCode);
    }

    /// <summary>
    /// Encodes a blank bitmap of the given size as PNG bytes. It is internal static so the other
    /// test classes can build uploads with it.
    /// </summary>
    internal static byte[] Png(int width, int height)
    {
        using var bitmap = new System.Drawing.Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }
}
