using IXRARIX.ExamServer.Filters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace IXRARIX.ExamServer.Filters
{
    public static class AspNetCoreBuilderServiceCollectionExtensions
    {
        /// <summary>Adds the filter to mvc.</summary>
        /// <typeparam name="TFilter">The type of the filter.</typeparam>
        /// <param name="services">The services.</param>
        /// <param name="configure">The configure.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddMvcFilter<TFilter>(this IServiceCollection services, Action<MvcOptions> configure = null) where TFilter : IFilterMetadata
        {
            services.Configure<MvcOptions>(options =>
            {
                // The filter is added by type, so MVC builds TFilter with constructor arguments
                // from the service container; TFilter itself need not be registered.
                options.Filters.Add<TFilter>();

                // Runs after the filter is added, when MvcOptions is first built rather than at
                // this call.
                configure?.Invoke(options);
            });

            return services;
        }
    }
}
