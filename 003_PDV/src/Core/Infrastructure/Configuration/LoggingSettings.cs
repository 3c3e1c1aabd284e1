/*
 * Plain logging settings whose initializers supply defaults for any value not set: a Logs
 * directory, Information level, 10 MB files and 30 days of retention.
 */
using System;

namespace PDV.Core.Infrastructure.Configuration
{
    /// <summary>
    /// Configurações de logging migradas de appsettings.json
    /// </summary>
    public class LoggingSettings
    {
        public string Directory { get; set; } = "Logs";

        [Obsolete("Usar Directory ao invés de Path")]
        public string Path { get; set; } = "Logs";
        
        public string Level { get; set; } = "Information";
        public int MaxFileSizeMB { get; set; } = 10;
        public int RetainDays { get; set; } = 30;
    }
}
