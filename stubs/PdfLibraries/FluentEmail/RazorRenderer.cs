// Stand-in for FluentEmail.Razor, which no registry serves: AddRazorRenderer registers the template
// renderer that FluentEmail.Core itself serves.
using FluentEmail.Core.Interfaces;
using FluentEmail.Core.Defaults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FluentEmail.Razor;

public static class FluentEmailRazorBuilderExtensions
{
    public static FluentEmailServicesBuilder AddRazorRenderer(this FluentEmailServicesBuilder builder)
    {
        builder.Services.TryAdd(ServiceDescriptor.Singleton<ITemplateRenderer, ReplaceRenderer>());
        return builder;
    }
}
