/*
 * Holds a configuration and exposes it through the static Instance while the scope lives. Dispose,
 * also run by the finalizer, sets Instance back to null even if a newer scope has replaced it.
 */
using System;

namespace Evvinor.Unidanfe.Configurations
{
    public class ConfigurationScope : IDisposable
    {
        public static UnidanfeConfiguration Instance { get; private set; }

        private readonly UnidanfeConfiguration _current;

        /// <summary>The configuration this scope was opened with, not the shared Instance.</summary>
        public UnidanfeConfiguration Current => _current;

        public ConfigurationScope(UnidanfeConfiguration configuration)
        {
            _current = configuration;
            Instance = configuration;
        }

        ~ConfigurationScope() => Dispose();

        public void Dispose()
        {
            Instance = null;
        }
    }
}
