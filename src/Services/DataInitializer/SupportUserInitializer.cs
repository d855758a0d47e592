/*
 * Ensures the support user exists with its fixed id. When it is absent, it is inserted with that
 * explicit id and saved. The PostgreSQL sequence behind AspNetUsers.Id is then moved so that
 * generated ids continue after it.
 */
using Common;
using Data;
using Microsoft.EntityFrameworkCore;
using Services.DataInitializer;

namespace Symero.Apart.Services.DataInitializer;

/// <summary>
/// The support account, user 2959, that error reports and support notices are written to. New
/// users are numbered after it.
/// </summary>
public class SupportUserInitializer : IDataInitializer, ITransientDependency
{
    private const int SupportUserId = 2959;
    private readonly ApplicationDbContext _dbContext;

    public SupportUserInitializer(ApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task InitializeData()
    {
        // Returning here also skips the sequence update, which runs only on the run that creates
        // the user.
        if (await _dbContext.Users.AnyAsync(p => p.Id == SupportUserId))
            return;

        _dbContext.Users.Add(new Entities.User
        {
            Id = SupportUserId,
            UserName = "support",
            NormalizedUserName = "SUPPORT",
            SecurityStamp = Guid.NewGuid().ToString(),
            CreatedAtUtc = DateTime.UtcNow
        });
        await _dbContext.SaveChangesAsync();
        // GREATEST keeps the larger of 2959 and the highest stored id. With a top id of 3100, the
        // sequence is set to 3100 and the next user gets 3101.
        await _dbContext.Database.ExecuteSqlRawAsync(
            "SELECT setval(pg_get_serial_sequence('\"AspNetUsers\"', 'Id'), GREATEST({0}, (SELECT MAX(\"Id\") FROM \"AspNetUsers\")))",
            SupportUserId);
    }
}
