/*
 * Maps the whole model onto PostgreSQL with the PostGIS extension and stamps creation times when
 * rows are saved. OnModelCreating lays down the Identity mapping first, then applies the
 * configuration classes found in this context's assembly, then registers each entity explicitly.
 * Both SaveChanges overrides run the same stamping step before handing over to the base class, so
 * synchronous and asynchronous saves treat new rows alike.
 */
using Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Admin;
using Symero.Apart.Domain.Announcement;
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Device;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Init;
using Symero.Apart.Domain.KYC;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.Order;
using Symero.Apart.Domain.Package;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Product;
using Symero.Apart.Domain.PushNotification;
using Symero.Apart.Domain.Services;
using Symero.Apart.Domain.Settings;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Domain.Ticket;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Domain.services;

namespace Data;

/// <summary>
/// The one database context: Identity tables keyed by int, plus every domain entity. Mappings
/// beyond the conventions sit in the IEntityTypeConfiguration classes beside the entities.
/// </summary>
public class ApplicationDbContext : IdentityDbContext<User, Role, int>
{
    /// <summary>
    /// The provider and connection come entirely from the options passed in.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Exposed as a property so a caller holding the context can reach this set directly, as
    /// PaymentController does through Repository.DeleteEntitiesAsync with db =&gt; db.UserPayment.
    /// </summary>
    public DbSet<UserPayment> UserPayment { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs first so the Identity tables for User, Role and int keys exist in the model before
        // the configuration classes below refine it.
        base.OnModelCreating(modelBuilder);

        // Registers the postgis extension with the model; the geography columns configured for
        // Workers and AspNetUserAddress need it.
        modelBuilder.HasPostgresExtension("postgis");
        // Applies every IEntityTypeConfiguration in the assembly that contains this context, which
        // is where query filters and relationship rules are picked up.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApplicationDbContext).Assembly);

        // Every entity a repository serves, so each is mapped even where nothing links to it.
        modelBuilder.Entity<Province>();
        modelBuilder.Entity<City>();
        modelBuilder.Entity<AspNetUserAddress>();
        modelBuilder.Entity<Building>();
        modelBuilder.Entity<BuildingManager>();
        modelBuilder.Entity<Unit>();
        modelBuilder.Entity<UnitOwner>();
        modelBuilder.Entity<UnitResident>();
        modelBuilder.Entity<UnitContract>();
        modelBuilder.Entity<ChangeBuildingManager>();
        modelBuilder.Entity<CostType>();
        modelBuilder.Entity<CostTypeBuildingCharge>();
        modelBuilder.Entity<ResidentCostForUnit>();
        modelBuilder.Entity<BuildingChargeInfo>();
        modelBuilder.Entity<CustomBuildingUnitsChargeInfo>();
        modelBuilder.Entity<Symero.Apart.Domain.ExtraCost.ExtraCost>();
        modelBuilder.Entity<Symero.Apart.Domain.Init.Init>();
        modelBuilder.Entity<Symero.Apart.Domain.Device.Device>();
        modelBuilder.Entity<KYC>();
        modelBuilder.Entity<ExpertKYC>();
        modelBuilder.Entity<ExpertKYCSkill>();
        modelBuilder.Entity<ExpertSkill>();
        modelBuilder.Entity<TransferPayment>();
        modelBuilder.Entity<InternalPayment>();
        modelBuilder.Entity<WithdrawRequest>();
        modelBuilder.Entity<WithdrawRequestInformation>();
        modelBuilder.Entity<Symero.Apart.Domain.Notification.Notification>();
        modelBuilder.Entity<SendSms>();
        modelBuilder.Entity<SendSmsAllowance>();
        modelBuilder.Entity<SmsPurchase>();
        modelBuilder.Entity<Symero.Apart.Domain.Product.Product>();
        modelBuilder.Entity<ProductCategory>();
        modelBuilder.Entity<Symero.Apart.Domain.Order.Order>();
        modelBuilder.Entity<Packages>();
        modelBuilder.Entity<PackageManager>();
        modelBuilder.Entity<Symero.Apart.Domain.Ticket.Ticket>();
        modelBuilder.Entity<TicketDetail>();
        modelBuilder.Entity<TicketType>();
        modelBuilder.Entity<Symero.Apart.Domain.PushNotification.PushNotification>();
        modelBuilder.Entity<PushNotificationToken>();
        modelBuilder.Entity<Workers>();
        modelBuilder.Entity<WorkerExpertise>();
        modelBuilder.Entity<WorkSample>();
        modelBuilder.Entity<Comment>();
        modelBuilder.Entity<ServiceFactor>();
        modelBuilder.Entity<ServiceFactorStatus>();
        modelBuilder.Entity<ServiceFactorItems>();
        modelBuilder.Entity<ServiceCategories>();
        modelBuilder.Entity<ServiceRequestForUser>();
        modelBuilder.Entity<Headers>();
        modelBuilder.Entity<HeaderCategory>();
        modelBuilder.Entity<Symero.Apart.Domain.Admin.Admin>();
        modelBuilder.Entity<Symero.Apart.Domain.Announcement.Announcement>();
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Stamping happens before the base save so the new creation times go out in the same
        // write; stamping afterwards would leave them unsaved.
        SetCreatedAtUtc();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Same stamping as the synchronous path, so the repositories' async saves behave
        // identically.
        SetCreatedAtUtc();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// A new row whose code leaves its creation time unset gets the time it is saved, in Tehran
    /// local time as the code writes it elsewhere.
    /// </summary>
    private void SetCreatedAtUtc()
    {
        // Computed once per save, so every row added in one save gets the same timestamp.
        // FindSystemTimeZoneById throws if the system time zone data has no Asia/Tehran entry.
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran"));
        // Only entities implementing ICreateAndUpdateDateTime are visited; AspNetUserAddress,
        // which does not implement it, is never stamped.
        foreach (var entry in ChangeTracker.Entries<ICreateAndUpdateDateTime>())
        {
            // Only Added rows whose CreatedAtUtc is still DateTime.MinValue are filled, so a time
            // the caller set is kept and modified rows keep their original value. UpdatedAtUtc is
            // never set here.
            if (entry.State == EntityState.Added && entry.Entity.CreatedAtUtc == default)
                entry.Entity.CreatedAtUtc = iranTime;
        }
    }
}
