/*
 * A Newtonsoft.Json converter that lets Point properties travel as small lat/lng objects. It is
 * attached to each property with a JsonConverter attribute, as on Workers and AspNetUserAddress.
 */
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Symero.Apart.Domain.Base;

/// <summary>
/// Reads and writes a Point as {"lat": .., "lng": ..}; the point holds x = longitude,
/// y = latitude in SRID 4326, as the geography columns expect.
/// </summary>
public class NewtonPointConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => typeof(Point).IsAssignableFrom(objectType);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var json = JObject.Load(reader);
        var lat = json.GetValue("lat", StringComparison.OrdinalIgnoreCase);
        var lng = json.GetValue("lng", StringComparison.OrdinalIgnoreCase);
        // Keys match case-insensitively, and a missing or null coordinate yields a null Point
        // instead of an error.
        if (lat == null || lng == null || lat.Type == JTokenType.Null || lng.Type == JTokenType.Null)
            return null;

        // Longitude goes first because Point takes (x, y). For example, {"lat": 10, "lng": 20}
        // becomes Point(20, 10) with SRID 4326.
        return new Point(lng.Value<double>(), lat.Value<double>()) { SRID = 4326 };
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Anything that is not a Point, null included, is written as JSON null.
        if (value is not Point point)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName("lat");
        writer.WriteValue(point.Y);
        writer.WritePropertyName("lng");
        writer.WriteValue(point.X);
        writer.WriteEndObject();
    }
}
