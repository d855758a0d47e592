/*
 * A named address with street text, province and city ids and an IsDeleted flag.
 */
using Newtonsoft.Json;
using NetTopologySuite.Geometries;
using Symero.Apart.Domain.Base;

namespace Symero.Apart.Presentation.Models.Users
{
    public class UserAddressModel
    {
        public string AddressName { get; set; }

        /// <summary>
        /// The NetTopologySuite Point is read and written as JSON through NewtonPointConverter
        /// rather than Json.NET's default object handling.
        /// </summary>
        [JsonConverter(typeof(NewtonPointConverter))]
        public Point GeoLocation { get; set; }
        public string Address { get; set; }
        public Guid ProvinceId { get; set; }
        public Guid CityId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
