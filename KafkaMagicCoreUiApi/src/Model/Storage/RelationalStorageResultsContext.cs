/*
 * An Entity Framework Core context that maps work items and their topic query results to two
 * tables, each named after its DbSet property. Its provider options come from the injected storage
 * configuration, so the database provider is chosen outside this class.
 */
using Microsoft.EntityFrameworkCore;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    public class RelationalStorageResultsContext: DbContext
    {
        /// <summary>
        /// The configured options are passed straight to the base DbContext; nothing here selects a
        /// provider itself.
        /// </summary>
        public RelationalStorageResultsContext(ResultsStorageConfiguration storageConfiguration) : base(storageConfiguration.Options) { }

        public DbSet<WorkItemEntity> WorkItems { get; set; }
        public DbSet<TopicQueryResultEntity> TopicQueryResults { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<WorkItemEntity>(b =>
            {
                b.HasKey(e => e.WorkId);
                b.Property(e => e.WorkId).IsRequired();
                b.Property(e => e.StoreId).IsRequired();
                b.Property(e => e.ClusterId).IsRequired();
                b.Property(e => e.Topic).IsRequired();
                b.Property(e => e.CreatedTime).IsRequired();
                b.Property(e => e.WorkDescriptorJson).IsRequired();
                b.ToTable(nameof(WorkItems));
            });

            modelBuilder.Entity<TopicQueryResultEntity>(b =>
            {
                b.HasKey(e => e.ResultId);
                // The database generates ResultId on insert, so new results are added without
                // setting it.
                b.Property(e => e.ResultId).ValueGeneratedOnAdd();
                b.Property(e => e.StoreId).IsRequired();
                b.Property(e => e.WorkId).IsRequired();
                // This index is non-unique, since many results may share one WorkId, and it speeds
                // lookups of all results for a work item.
                b.HasIndex(e => e.WorkId);
                b.Property(e => e.ResultJson).IsRequired();
                b.ToTable(nameof(TopicQueryResults));
            });
        }
    }
}
