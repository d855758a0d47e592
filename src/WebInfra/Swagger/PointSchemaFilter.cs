/*
 * Makes Swagger describe NetTopologySuite Point values as an object with double lat and lng
 * properties, instead of the geometry type's own member layout.
 */
using Microsoft.OpenApi.Models;
using NetTopologySuite.Geometries;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Symero.Apart.WebInfra.Swagger;

public class PointSchemaFilter : ISchemaFilter
{
    public void Apply(OpenApiSchema schema, SchemaFilterContext context)
    {
        // Other types keep their generated schema.
        if (context.Type == typeof(Point))
        {
            schema.Type = "object";
            schema.Properties = new Dictionary<string, OpenApiSchema>
            {
                ["lat"] = new OpenApiSchema { Type = "number", Format = "double" },
                ["lng"] = new OpenApiSchema { Type = "number", Format = "double" }
            };
        }
    }
}
