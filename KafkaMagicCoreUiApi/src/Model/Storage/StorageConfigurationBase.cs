using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// information on how to connect to the database
    /// </summary>
    public class StorageConfigurationBase
    {
        /// <summary>
        /// database connection string to connect to database
        /// </summary>
        public string DbConnectionString { get; set; }

        /// <summary>
        /// type of database storage
        /// </summary>
        public string DbStorageType { get; set; }

        /// <summary>
        /// optional connection for sqllite in memory databases
        /// </summary>
        public SqliteConnection DbConnection { get; set; }

        /// <summary>
        /// optional database context options, overwrites database coonnection string
        /// </summary>
        public DbContextOptions Options { get; set; }
    }
}
