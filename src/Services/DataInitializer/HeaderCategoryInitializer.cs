using Common;
using Services.DataInitializer;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Settings;

namespace Symero.Apart.Services.DataInitializer;

/// <summary>
/// Seeds the banner group of the app's home page, which the app asks for by its UniqWord.
/// </summary>
public class HeaderCategoryInitializer : IDataInitializer, ITransientDependency
{
    private readonly IRepository<HeaderCategory> _headerCategoryRepository;

    public HeaderCategoryInitializer(IRepository<HeaderCategory> headerCategoryRepository)
    {
        _headerCategoryRepository = headerCategoryRepository;
    }

    public Task InitializeData()
    {
        if (!_headerCategoryRepository.Table.Any(p => p.UniqWord == "home"))
            _headerCategoryRepository.Add(new HeaderCategory { UniqWord = "home" });
        return Task.CompletedTask;
    }
}
