/*
 * Registers typed HTTP clients for the payment, payment collection notification, assessment
 * notification and barcode services, plus a scoped route service and the HTTP context accessor.
 * Each client's base address is read from AppSettings when the client is created, not at
 * registration. The collection is returned so startup calls can be chained.
 */
using Application.Abstractions.ExternalServiceCommunication;
using Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using System;

namespace Infrastructure.ExternalServiceCommunication
{
    internal static class ExternalCommunicationServices
    {
        public static IServiceCollection AddExternalCommunicationServices(this IServiceCollection services)
        {
            services.AddHttpClient<IElvelixPaymentService, ElvelixPaymentService>((serviceProvider, httpClient) =>
            {
                var appSettings = serviceProvider.GetRequiredService<IOptions<AppSettings>>().Value;
                httpClient.BaseAddress = new Uri(appSettings.ElvelixBaseUrl);
            });

            services.AddHttpClient<INotifyPaymentCollectionService, NotifyPaymentCollectionService>((serviceProvider, httpClient) =>
            {
                var paymentCollectionServiceBaseUrl = serviceProvider.GetRequiredService<IOptions<AppSettings>>().Value.PaymentCollectionServiceBaseUrl?.TrimEnd('/') + "/";
                httpClient.BaseAddress = new Uri(paymentCollectionServiceBaseUrl);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            });
            
            services.AddHttpClient<INotifyAssessmentRepository, NotifyAssessmentRepository>((serviceProvider, httpClient) =>
            {
                // Same trailing-slash normalization; NotifyAssessmentRepository posts to a
                // relative path that depends on it.
                var assessmentRepositoryServiceBaseUrl = serviceProvider.GetRequiredService<IOptions<AppSettings>>().Value.AssesmentRepositoryServiceBaseUrl?.TrimEnd('/') + "/";
                httpClient.BaseAddress = new Uri(assessmentRepositoryServiceBaseUrl);

            });

            services.AddHttpClient<IBarcodeService, BarcodeService>((serviceProvider, httpClient) =>
            {
                var appSettings = serviceProvider.GetRequiredService<IOptions<AppSettings>>().Value;
                httpClient.BaseAddress = new Uri(appSettings.BarcodeServiceBaseUrl);
            });

            services.AddScoped<IPaymentProviderRouteService, PaymentProviderRouteService>();
            services.AddHttpContextAccessor();
            return services;
        }
    }
}
