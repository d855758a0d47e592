/*
 * Seeds provinces and their cities once, from a JSON array downloaded from the URL under the
 * CityListUrl configuration key. All provinces are added first. Cities are then built province by
 * province, each linked to the province entity looked up by its code, and are added together in
 * one batch at the end.
 */
using Common;
using Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using System.Net.Http;

namespace Services.DataInitializer
{
    public class ProvinceDataInitializer : IDataInitializer, ITransientDependency
    {
        private readonly IRepository<Province> _provinceRepository;
        private readonly IRepository<City> _cityRepository;
        private readonly string _cityListUrl;

        public ProvinceDataInitializer(IRepository<Province> provinceRepository, IRepository<City> cityRepository, IConfiguration configuration)
        {
            _provinceRepository = provinceRepository;
            _cityRepository = cityRepository;
            _cityListUrl = configuration["CityListUrl"];
        }

        public async Task InitializeData()
        {
            await SeedProvincesAsync();
        }

        private async Task SeedProvincesAsync()
        {
            // Any existing province row skips the whole seed, so a later run never adds cities
            // once provinces are present.
            if (await _provinceRepository.TableNoTracking.AnyAsync())
                return;

            using var client = new HttpClient();

            await _provinceRepository.TableNoTracking.ToListAsync();
            var json = await client.GetStringAsync(_cityListUrl);
            // Expects an array of objects with id, name and a cities array whose items also have
            // id and name; the array is walked twice, once for provinces and once for cities.
            dynamic provinces = JArray.Parse(json);

            var provincesToInsert = new List<Province>();
            foreach (var province in provinces)
            {
                provincesToInsert.Add(new Province()
                {
                    Code = (string)province.id,
                    Name = (string)province.name
                });
            }

            await _provinceRepository.AddRangeAsync(provincesToInsert);
            List<City> citiesToInsert = new List<City>();

            var cityCount = 0;
            foreach (var province in provinces)
            {

                string provinceCode = province.id;
                // Looks the province up by Code, so if two provinces share an id the first match
                // wins; when none matches, currentProvince is null and that province's cities get
                // a null Province.
                var currentProvince = await _provinceRepository.Table.FirstOrDefaultAsync(p => p.Code == provinceCode);
                foreach (var city in province.cities)
                {
                    string cityCode = city.id;
                    string cityName = city.name;

                    citiesToInsert.Add(new City() { Province = currentProvince, Code = cityCode, Name = cityName });
                    Console.WriteLine("------------ Seed City:" + cityCount++);
                }

                // Every province also gets one extra city whose code and name are the same fixed
                // literal; it is added after the listed cities and is not counted by cityCount.
                citiesToInsert.Add(new City() { Province = currentProvince, Code = "سایر", Name = "سایر" });
            }

            await _cityRepository.AddRangeAsync(citiesToInsert);

        }


    }
}
