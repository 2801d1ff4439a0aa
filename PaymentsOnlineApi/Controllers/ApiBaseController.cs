/*
 * Base for the API controllers. It lazily pulls the MediatR sender, the configuration and the
 * bound AppSettings from the request's service provider, and caches each in a field on first use.
 * These properties only work while HttpContext is set.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Application.Helpers;
using Infrastructure.Helpers;

namespace PaymentsOnline.Api.Controllers;

public abstract class ApiBaseController : ControllerBase
{
    private ISender _sender;
    private IConfiguration _iConfiguration;
    private AppSettings _appSettings;
    protected ISender Sender => _sender ??= HttpContext.RequestServices.GetService<ISender>();
    protected IConfiguration Configuration => _iConfiguration ??= HttpContext.RequestServices.GetRequiredService<IConfiguration>();
    protected AppSettings AppSetting => _appSettings ??= HttpContext.RequestServices.GetRequiredService<IOptions<AppSettings>>().Value;
}
