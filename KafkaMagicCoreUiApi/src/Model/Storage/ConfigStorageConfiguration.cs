using Microsoft.EntityFrameworkCore;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// information on how to connect to the database
    /// </summary>
    public class ConfigStorageConfiguration : StorageConfigurationBase
    {
        /// <summary>
        /// key for encrypting the stored configurations
        /// </summary>
        public byte[] ConfigEncryptionKey { get; set; }
    }

    /// <summary>
    /// Storing cluster configurations
    /// </summary>
    public class RelationalStorageConfigContext : DbContext
    {
        /// <summary>
        /// The context takes its options only from storageConfiguration.Options, so Options must be
        /// set before this is constructed.
        /// </summary>
        public RelationalStorageConfigContext(ConfigStorageConfiguration storageConfiguration) : base(storageConfiguration.Options)
        {
        }

        /// <summary>
        /// dataset with all the cluster configurations
        /// </summary>
        public DbSet<ClusterConfigurationEntity> ClusterConfigurations { get; set; }

        /// <summary>
        /// create table for cluster configurations
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<ClusterConfigurationEntity>(b =>
            {
                // ClusterId alone is the primary key. Two stores cannot hold the same ClusterId,
                // even when their StoreId values differ.
                b.HasKey(e => e.ClusterId);
                b.Property(e => e.StoreId).IsRequired();
                b.Property(e => e.ClusterId).IsRequired();
                b.Property(e => e.ConfigJson).IsRequired();
                // Maps the entity to a fixed table name. Renaming the class does not change the
                // table.
                b.ToTable("ClusterConfigurations");
            });
        }
    }
}
