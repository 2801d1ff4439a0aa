/*
 * Registers and wires the API documentation. AddSwaggerExtension sets up Swashbuckle generation
 * with a Bearer security scheme, plus URL-segment API versioning. UseSwaggerExtension serves the
 * JSON documents, the Swagger UI and a Scalar reference for each discovered API version. The
 * versioning explorer must be registered by AddSwaggerExtension before UseSwaggerExtension calls
 * DescribeApiVersions.
 */
using Microsoft.OpenApi.Models;
using Scalar.AspNetCore;
using Asp.Versioning;

namespace PaymentsOnline.Api.Extensions
{
    public static class SwaggerExtension
    {
        public static void UseSwaggerExtension(this WebApplication app, IConfiguration configuration)
        {
            // Added to the pipeline before the Swagger middleware, so it sees documentation
            // requests first.
            app.UseMiddleware<SwaggerBasicAuthMiddleware>();

            // Documents are served at paths like /openapi/v1.json instead of the default path, and
            // the UI and Scalar URLs below use the same pattern.
            app.UseSwagger(options => { options.RouteTemplate = "openapi/{documentName}.json"; });

            app.UseSwaggerUI(options =>
            {
                var descriptions = app.DescribeApiVersions();
                foreach (var description in descriptions)
                {
                    // GroupName comes from the "'v'V" format set below, so version 1.0 gives "v1",
                    // the URL /openapi/v1.json and a label ending in "V1".
                    var url = $"/openapi/{description.GroupName}.json";
                    var name = $"Payments Online Service {description.GroupName.ToUpperInvariant()}";
                    options.SwaggerEndpoint(url, name);
                }
            });

            var versionDescriptions = app.DescribeApiVersions();

            foreach (var description in versionDescriptions)
            {
                // Add Scalar API Reference for each version
                app.MapScalarApiReference(opt =>
                {
                    opt.Title = $"Payments Online Service {description.GroupName.ToUpperInvariant()}";
                    opt.Theme = ScalarTheme.Mars;
                    opt.OpenApiRoutePattern = "/openapi/{documentName}.json";
                });
            }
        }

        public static void AddSwaggerExtension(this IServiceCollection services)
        {
            services.AddSwaggerGen(o =>
            {
                // Nested types carry '+' in FullName, so "A.Outer+Inner" becomes "A.Outer-Inner";
                // using full names keeps same-named classes from different namespaces apart.
                o.CustomSchemaIds(id => id.FullName!.Replace('+', '-'));
              
                // Define the security scheme
                var securityScheme = new OpenApiSecurityScheme
                {
                    Name = "Authentication",
                    Description = "Enter your JWT token in this field",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.Http,
                    Scheme = "Bearer",
                    BearerFormat = "JWT" //optional only for documentation purpose
                };
                o.AddSecurityDefinition("Bearer", securityScheme);

                // Only a "v1" document is defined, which matches the group name that version 1.0
                // produces.
                o.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "Payments Online Service Documentation.",
                    Version = "v1",
                    Contact = new OpenApiContact
                    {
                        Name = "Sample Vendor Development Team",
                        Email = "dev.team@vendor.example",
                        Url = new Uri("http://vendor.example/")
                    }
                });
                
                // Refers back to the "Bearer" definition by its Id and applies it to every
                // operation; the empty list means no scopes.
                var scheme = new OpenApiSecurityRequirement
                {
                    { 
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        }, new List<string>() 
                    }
                };
                o.AddSecurityRequirement(scheme);
            });

            services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.ReportApiVersions = true;
                // The version is read from the {version:apiVersion} route segment, as in
                // api/v1/payment.
                options.ApiVersionReader = new UrlSegmentApiVersionReader();
            })
            .AddApiExplorer(options =>
            {
                options.GroupNameFormat = "'v'V";
                // Replaces the version parameter with its value in the documented routes, so paths
                // show v1 rather than a placeholder.
                options.SubstituteApiVersionInUrl = true;
            });
        }
    }
}
