// Stand-in for InovarMais.Core (the maker's library, not served as a package): connection strings
// of the known databases, read from the environment.

using System;

namespace InovarMais.Core
{
    public static class SQL
    {
        /// <summary>
        /// Returns the connection string of a database item, read from the environment variable
        /// BD_&lt;item&gt;, for example BD_Faturacao=Data Source=/var/lib/faturacao/faturacao.db.
        /// Throws InvalidOperationException when the variable is unset or blank.
        /// </summary>
        public static string GetConnectionString(Shared.BdItem item)
        {
            string name = "BD_" + item.ToString();
            string value = Environment.GetEnvironmentVariable(name);
            if (String.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(
                    "No connection string for database item '" + item + "': set the environment variable "
                    + name + " (for example " + name + "=Data Source=/var/lib/faturacao/faturacao.db).");
            }
            return value;
        }
    }
}
