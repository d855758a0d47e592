/*
 * Response for the cities of one province. The constructor starts Cities as an empty list, and the
 * service sets CitiesCount separately.
 */
namespace Symero.Apart.Services.SuperAdminServices.Provinces.Models;

public  class ProvinceGetCitiesByProvinceIdServiceResponseModel
{
	#region [- Ctor -]

	public ProvinceGetCitiesByProvinceIdServiceResponseModel()
	{
		Cities = new List<City>();
	}
	public class City
	{
        public Guid Id { get; set; }

        public string Name { get; set; } = null!;
    }

	#endregion

	public List<City> Cities { get; set; }

	public int CitiesCount { get; set; }
}
