/*
 * Response for the province list. The constructor starts Provinces as an empty list, and the
 * service fills ProvincesCount separately.
 */
namespace Symero.Apart.Services.SuperAdminServices.Provinces.Models;

public class ProvinceGetProvincesServiceResponseModel
{
	#region [- Ctor -]
	public ProvinceGetProvincesServiceResponseModel()
	{
		Provinces = new List<Province>();
	}

	public class Province
	{
		public Guid Id { get; set; }

		public string Name { get; set; } = null!;
	}
	#endregion
	public List<Province> Provinces { get; set; }

	public int ProvincesCount { get; set; }
}
