/*
 * Database connection settings for SQLite; GetDatabaseFileName extracts a file name from the
 * connection string.
 */
using Microsoft.Extensions.Options;
using System;
using System.Linq;

namespace PDV.Core.Infrastructure.Configuration;

public class DatabaseSettings
{
    public string ConnectionString { get; set; } = "Data Source=Banco.sqlite"; 
    public int CommandTimeout { get; set; } = 30;

    public string GetDatabaseFileName()
    {
        // Example: "Data Source=\"dados.sqlite\"" returns dados.sqlite once the prefix, spaces and
        // quotes are removed.
        if (string.IsNullOrEmpty(ConnectionString))
            return "Banco.sqlite";
            
        if (ConnectionString.Contains("Data Source="))
        {
            return ConnectionString.Replace("Data Source=", "").Trim().Trim('"', '\'');
        }
        
        // A value with no "=" is treated as a bare file path. Any other form falls back to the
        // default file name.
        if (!ConnectionString.Contains("="))
            return ConnectionString.Trim();
            
        return "Banco.sqlite";
    }
}
