// Stand-in for the Parbad.Storage.EntityFrameworkCore package: UseEfCore and its options (the stand-in keeps payments in memory).
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Parbad.Builder;

namespace Parbad.Storage.EntityFrameworkCore.Builder;

public sealed class EntityFrameworkCoreOptions
{
    /// <summary>Kept as given; the stand-in stores payments in memory and opens no database.</summary>
    public Action<DbContextOptionsBuilder> ConfigureDbContext { get; set; }
}

public static class EntityFrameworkCoreStorageExtensions
{
    public static IStorageBuilder UseEfCore(this IStorageBuilder builder, Action<EntityFrameworkCoreOptions> configureOptions)
    {
        var options = new EntityFrameworkCoreOptions();
        configureOptions?.Invoke(options);
        builder.Services.AddSingleton(options);
        return builder;
    }
}
