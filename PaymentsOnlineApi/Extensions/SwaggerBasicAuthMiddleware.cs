/*
 * Guards the API documents with HTTP basic authentication inside the pipeline. Other paths go
 * straight to the next middleware. A document request goes on only when its decoded credentials
 * equal the configured pair, and otherwise ends with a 401 challenge.
 */
using System.Net.Http.Headers;
using System.Text;

namespace PaymentsOnline.Api.Extensions
{
    /// <summary>
    /// Asks for the basic-auth credentials of SwaggerBasicAuth:UserName and SwaggerBasicAuth:Password
    /// before the API documents (/openapi, /swagger, /scalar) are served.
    /// </summary>
    public class SwaggerBasicAuthMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _configuration;

        public SwaggerBasicAuthMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _configuration = configuration;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path;
            // StartsWithSegments matches whole segments, so /swagger/index.html is guarded but
            // /swaggerui is not.
            if (!path.StartsWithSegments("/openapi") && !path.StartsWithSegments("/swagger") && !path.StartsWithSegments("/scalar"))
            {
                await _next(context);
                return;
            }

            // A missing or malformed header, or a scheme other than exactly "Basic", falls through
            // to the 401.
            if (AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header)
                && header.Scheme == "Basic" && header.Parameter is not null)
            {
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
                if (credentials == $"{_configuration["SwaggerBasicAuth:UserName"]}:{_configuration["SwaggerBasicAuth:Password"]}")
                {
                    await _next(context);
                    return;
                }
            }

            // The challenge header makes browsers show a login prompt, and not calling _next ends
            // the request here.
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"Payments Online API documents\"";
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        }
    }
}
