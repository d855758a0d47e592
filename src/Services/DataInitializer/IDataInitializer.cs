
/*
 * Contract for one asynchronous data-seeding step, marked ITransientDependency.
 */
namespace Services.DataInitializer
{
  
    public interface IDataInitializer: ITransientDependency {
        Task InitializeData();
    }
}
