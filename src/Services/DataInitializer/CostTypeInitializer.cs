/*
 * Seeds seven cost types, each an English key with a Persian title. Each key is looked up in the
 * table before it is added, so a repeated run adds only the keys that are missing. The work is
 * synchronous, and the returned task is already complete.
 */
using Common;
using Services.DataInitializer;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;

namespace Symero.Apart.Services.DataInitializer;

/// <summary>
/// Seeds the cost types a building charge is made of, each only when no row with its key exists.
/// </summary>
public class CostTypeInitializer : IDataInitializer, ITransientDependency
{
    private readonly IRepository<CostType> _costTypeRepository;

    public CostTypeInitializer(IRepository<CostType> costTypeRepository)
    {
        _costTypeRepository = costTypeRepository;
    }

    public Task InitializeData()
    {
        var costTypes = new Dictionary<string, string>
        {
            ["water"] = "آب",
            ["electricity"] = "برق",
            ["gas"] = "گاز",
            ["cleaning"] = "نظافت",
            ["elevator"] = "آسانسور",
            ["janitor"] = "سرایداری",
            ["repairs"] = "تعمیرات و نگهداری",
        };
        foreach (var costType in costTypes)
        {
            // Only the key is compared, so a changed title never reaches a row that already exists
            // with that key.
            if (!_costTypeRepository.Table.Any(p => p.masterKey == costType.Key))
                _costTypeRepository.Add(new CostType { masterKey = costType.Key, Title = costType.Value });
        }
        return Task.CompletedTask;
    }
}
