/*
 * Binds a request to create a building, where Name, GeoLocation and Address are marked Required
 * and the other fields fall back to their defaults when absent.
 */
using System.ComponentModel.DataAnnotations;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;

namespace Symero.Apart.Presentation.Models.Building;

public class BuildingCreateApiRequestModel
{
    [Required] public string Name { get; set; }
    public string Location { get; set; }

    /// <summary>
    /// The Point is read and written through NewtonPointConverter, which is a Newtonsoft.Json
    /// attribute, so it takes effect only when Newtonsoft.Json handles the body.
    /// </summary>
    [Required]
    [JsonConverter(typeof(NewtonPointConverter))]
    public Point GeoLocation { get; set; }

    [Required] public string Address { get; set; }
    public string Direction { get; set; }
    public int UnitsCount { get; set; }
    public int Meterage { get; set; }
    public Guid CityId { get; set; }
    public Guid ProvinceId { get; set; }

    public bool HasRamp { get; set; }
    public string ConstructionYear { get; set; }

    public bool HasElevator { get; set; }
    public int ElevatorsCount { get; set; }
    public bool HasLobby { get; set; }
    public string Usage { get; set; }
}
