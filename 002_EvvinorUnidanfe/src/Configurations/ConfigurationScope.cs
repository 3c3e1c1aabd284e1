using System;

namespace Evvinor.Unidanfe.Configurations
{
    /// <summary>
    /// Instance is static, so overlapping scopes share one slot and disposing any scope clears it.
    /// </summary>
    public class ConfigurationScope : IDisposable
    {
        public static UnidanfeConfiguration Instance { get; private set; }

        public UnidanfeConfiguration Current => Instance;

        public ConfigurationScope(UnidanfeConfiguration configuration)
        {
            Instance = configuration;
        }

        ~ConfigurationScope() => Dispose();

        public void Dispose()
        {
            Instance = null;
        }
    }
}
