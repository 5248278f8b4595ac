/*
 * Opens LiteDB databases by name on demand and keeps each open instance cached until the factory
 * is disposed. AddLiteDB registers the factory as transient and turns each supplied entry into
 * named options, which GetLiteDatabase reads by name on first use. With transient registration,
 * each resolution yields a separate factory with its own cache, and disposing one disposes only
 * the databases it opened.
 */
using LiteDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace IXRARIX.ExamServer.DI
{
    public class LiteDBFactory : IDisposable
    {
        private readonly IServiceProvider _services;
        private readonly IOptionsMonitor<LiteDBFactoryOptions> _optionsMonitor;
        private bool _disposed;
        private readonly ILogger _logger;

        /// <summary>
        /// Keyed by option name; entries are not removed by Dispose, so the cache still holds the
        /// disposed instances afterwards.
        /// </summary>
        private ConcurrentDictionary<string, LiteDatabase> LiteDatabases { get; } = new ConcurrentDictionary<string, LiteDatabase>();

        public LiteDBFactory(IServiceProvider services,
            IOptionsMonitor<LiteDBFactoryOptions> optionsMonitor, ILogger<LiteDBFactory> logger)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _optionsMonitor = optionsMonitor ?? throw new ArgumentNullException(nameof(optionsMonitor));
            _logger = logger;
        }

        public LiteDatabase GetLiteDatabase(string name = "Master")
        {
            // GetOrAdd may call the factory more than once under a race, so the first open of a
            // name is done under a lock and no second LiteDatabase is created and left open.
            lock (LiteDatabases)
            {
                // The connection string is read from the named options only when a name is first
                // opened, so later option changes never reach a database already cached.
                return LiteDatabases.GetOrAdd(name, x => new LiteDatabase(_optionsMonitor.Get(name).Connectionstring));
            }
        }

        public void Dispose()
        {
            // Keeps a second call from disposing the same databases again.
            if (_disposed)
            {
                return;
            }

            foreach (var db in LiteDatabases.Values)
            {
                db.Dispose();
            }
            _disposed = true;
        }
    }

    public class LiteDBFactoryOptions
    {
        public string Name { get; set; }
        public string Connectionstring { get; set; }
    }

    public static class LiteDBFactoryExtensions
    {
        public static IServiceCollection AddLiteDB(this IServiceCollection services, List<LiteDBFactoryOptions> connectionstrings)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (connectionstrings == null)
            {
                throw new ArgumentNullException(nameof(connectionstrings));
            }
            services.TryAddTransient<LiteDBFactory>();
            connectionstrings.ForEach(connection =>
            {
                // Each entry becomes one named options instance; if two entries share a Name, both
                // configure actions run in registration order and the later connection string
                // wins.
                services.Configure<LiteDBFactoryOptions>(connection.Name, o =>
                {
                    o.Name = connection.Name;
                    o.Connectionstring = connection.Connectionstring;
                });
            });
            return services;
        }
    }
}
