// Stand-in for InovarMais.Core (the maker's library, not served as a package): the database items
// whose connection strings SQL.GetConnectionString hands out.

namespace InovarMais.Core.Shared
{
    /// <summary>
    /// A database the programs connect to. Each item's connection string is read from the
    /// environment variable BD_&lt;item&gt; (see SQL.GetConnectionString).
    /// </summary>
    public enum BdItem
    {
        Faturacao
    }
}
