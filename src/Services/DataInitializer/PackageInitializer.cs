using Common;
using Services.DataInitializer;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Package;

namespace Symero.Apart.Services.DataInitializer;

/// <summary>
/// Seeds the packages a manager buys unit credit from (price per unit, period in months), each
/// only when no package with its name exists.
/// </summary>
public class PackageInitializer : IDataInitializer, ITransientDependency
{
    private readonly IRepository<Packages> _packageRepository;

    public PackageInitializer(IRepository<Packages> packageRepository)
    {
        _packageRepository = packageRepository;
    }

    public Task InitializeData()
    {
        foreach (var (name, price, periodOfTime) in new[] { ("پکیج سه ماهه", 20000f, 3), ("پکیج شش ماهه", 35000f, 6), ("پکیج یک ساله", 60000f, 12) })
        {
            if (!_packageRepository.Table.Any(p => p.Name == name))
                _packageRepository.Add(new Packages { Name = name, Price = price, PeriodOfTime = periodOfTime });
        }
        return Task.CompletedTask;
    }
}
