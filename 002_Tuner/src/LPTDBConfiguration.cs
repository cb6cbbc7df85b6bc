using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Tuner
{
    /// <summary>
    /// Registers System.Data.SQLite with Entity Framework 6. Entity Framework finds this class in
    /// the assembly of LPTDBContext; without it the context cannot name the provider of its
    /// SQLiteConnection.
    /// </summary>
    public class LPTDBConfiguration : DbConfiguration
    {
        public LPTDBConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }
}
