/*
 * Registers the application's services and builds its HTTP request pipeline. ConfigureServices
 * must run on the builder's service collection before the host is built, and Configure on the
 * built app afterwards. Cluster configurations are stored in SQLite, in memory or in a file
 * depending on configuration, with a 256-bit encryption key derived from a configured string.
 * Query work and script work each go through a singleton queue drained by its own hosted
 * background service.
 */
using System;
using KafkaMagic.Core.UiApi.Logic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Microsoft.AspNetCore.Authorization;
using KafkaMagic.Core.UiApi.Model;
using KafkaMagic.Core.UiApi.Model.Storage;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Connector;
using KafkaMagic.Core.Common.Service;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.Types.Automation;
using System.Security.Cryptography;
using KafkaMagic.Core.V8QueryEngine;
using Microsoft.EntityFrameworkCore;

namespace KafkaMagic.Core.UiApi
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Read only inside ConfigureServices, so sources added to this configuration after
        /// construction but before that call still take effect.
        /// </summary>
        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // Newtonsoft.Json is needed because model classes rely on its attributes, such as
            // JsonProperty renaming a token field to "t".
            services.AddControllers().AddNewtonsoftJson();

            services.AddHttpContextAccessor();

            //Token Authentication and Authorization
            services.AddSingleton<IAuthorizationHandler, FeatureBearerAuthorizationHandler>();

            // Makes Bearer the default scheme, handled by the JWT bearer handler.
            services.AddAuthentication("Bearer")
               .AddJwtBearer();

            // The FeatureBearer policy holds a single FeatureBearerRequirement, evaluated by the
            // singleton FeatureBearerAuthorizationHandler registered above.
            services.AddAuthorization(options =>
            {
                //we are using only JWT bearer authentication in this app
                options.AddPolicy("FeatureBearer", policy =>
                policy.AddRequirements(new FeatureBearerRequirement()));
            });

            services.AddHttpClient();                                                   //HttpClient Factory enabled

            //Provider of application environment files, files cache and app configuration
            services.AddSingleton<InfoFilesService>();

            //Provider of Kafka cluster configurations.
            ConfigureClusterConfigProvider(services);
            
            //Connector for cluster management functions
            services.AddSingleton<IClusterManagementClient, ClusterManagementClient>();


            //Background Tasks management
            services.AddSingleton<IBackgroundTaskQueue<QueryWorkDescriptor>, BackgroundTaskQueue<QueryWorkDescriptor>>(); //Task queue
            // The queue is a singleton so requests enqueue work into the same instance this hosted
            // service drains in the background.
            services.AddHostedService<QueuedHostedService<QueryWorkDescriptor>>();                                               //background service processing the queue


            //Background Tasks management for automations
            services.AddSingleton<IBackgroundTaskQueue<ScriptWorkDescriptor>, BackgroundTaskQueue<ScriptWorkDescriptor>>(); //Work queue
            // Script work has its own queue and hosted service, separate from topic query work.
            services.AddHostedService<QueuedHostedService<ScriptWorkDescriptor>>();                                        //background service processing the queue

            //Connector for automation scripts exeution
            services.AddTransient<IAutomationScriptConnector, AutomationScriptConnector>();



            //Topic connector services
            services.AddTransient<ITopicManagementClient, TopicManagementClient>();


            services.AddSingleton<IJsonAvroParser, JsonAvroParser>();

            services.AddSingleton<JsonMessageConverter>();


            //Auxiliary services
            services.AddSingleton<IEmbededFilesProvider, EmbededFilesProvider>();


            // Script Engine
            services.AddSingleton<IScriptEngineFactory, V8ScriptEngineFactory>();
        }

        /// <summary>
        /// Configures Cluster configuration providers
        /// </summary>
        private void ConfigureClusterConfigProvider(IServiceCollection services)
        {
            //read section with customization for specific db storage config
            var storageType = Configuration[EnvironmentVariables.ConfigStoreType];
            // A blank store type falls back to the in-memory store.
            if(string.IsNullOrWhiteSpace(storageType))
            {
                storageType = ClusterConfigurationStores.InMemory;
            }
            var storageConnectionString = Configuration[EnvironmentVariables.ConfigStoreConnectionString];
            // With no connection string given, a SQLite file is used: on macOS in a folder under
            // Library/Logs, created if absent; elsewhere a relative file name resolved against the
            // working directory.
            if (string.IsNullOrWhiteSpace(storageConnectionString))
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    var pathToUserAppDataFolder = System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
                    var appFolderPath = System.IO.Path.Combine(pathToUserAppDataFolder, "Library/Logs/KafkaMagicDb");
                    System.IO.Directory.CreateDirectory(appFolderPath);
                    var filePath = System.IO.Path.Combine(appFolderPath, "KafkaMagicConfig.db");
                    storageConnectionString = "Data Source=" + filePath + ";";
                }
                else
                {
                    storageConnectionString = "Data Source=KafkaMagicConfig.db;";
                }
            }
            if (storageType.Equals(ClusterConfigurationStores.InMemory, StringComparison.OrdinalIgnoreCase))
            {
                // In-memory storage replaces any configured or default file connection string.
                storageConnectionString = "DataSource=:memory:";                            //use well-known in-memory storage 
            }
            if(string.IsNullOrWhiteSpace(storageConnectionString) && storageType.Equals(ClusterConfigurationStores.File, StringComparison.OrdinalIgnoreCase))
            {
                var entryName = EnvironmentVariables.PREFIX + EnvironmentVariables.ConfigStoreType;
                var csName = EnvironmentVariables.PREFIX + EnvironmentVariables.ConfigStoreConnectionString;
                throw new ApplicationException($"{csName} is required for provided {entryName} value.");
            }
            // The encryption key is null when no key string is configured.
            var cfgStorageConfig = new ConfigStorageConfiguration() 
            { 
              DbStorageType = storageType,
              DbConnectionString = storageConnectionString,
              ConfigEncryptionKey = CreateKeyFromString(Configuration[EnvironmentVariables.ConfigEncryptionKey])
            };
            services.AddSingleton(cfgStorageConfig);

            //Settings storage config
            var storageConfig = new ResultsStorageConfiguration() 
            {
                DbStorageType = "memory",
                DbConnectionString = "DataSource=:memory:",
                MaxResultsInStorage = 5
            };
            services.AddSingleton(storageConfig);

            // Only the in-memory and file store types are accepted; any other value throws, which
            // Program logs and rethrows.
            if (storageType.Equals(ClusterConfigurationStores.InMemory, StringComparison.OrdinalIgnoreCase) || storageType.Equals(ClusterConfigurationStores.File, StringComparison.OrdinalIgnoreCase))
            {
                // The database is prepared before the providers are registered, so its schema
                // exists before any request is served.
                EnsureConfigDatabaseCreated(cfgStorageConfig);

                services.AddSingleton<IClusterConfigProvider, RelationalDatabaseClusterConfigProvider>();
                services.AddSingleton<IWorkResultsProvider, InMemoryResultsProvider>();
            }
            else
                throw new ApplicationException("Unknown KMAGIC_CONFIG_STORE_TYPE value.");
        }


        /// <summary>
        /// Hashes the UTF-8 bytes of the string with SHA-512 (64 bytes) and keeps the first 32,
        /// giving a 256-bit key; the same string always yields the same key. A null, empty or
        /// whitespace string returns null instead.
        /// </summary>
        private static byte[] CreateKeyFromString(string key)
        {
            if(string.IsNullOrWhiteSpace(key))
                return null;

            var bits = 32 * 8;
            var keyBytes = new byte[bits / 8];
            using (System.Security.Cryptography.SHA512 sha512 = System.Security.Cryptography.SHA512.Create())
            {
                Buffer.BlockCopy(sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key)),
                                 0, keyBytes, 0, bits / 8);
            }
            return keyBytes;
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(WebApplication app, IWebHostEnvironment env)
        {
            // Development shows detailed exception pages; any other environment sends the HSTS
            // header instead.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseHsts(); // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
            }

            // Static files are served before routing and authentication, so they need no bearer
            // token; authentication must precede authorization so the policy sees the
            // authenticated user.
            app.UseStaticFiles();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();

            // Routes take the form controller/action/id, with action defaulting to Index and id
            // optional.
            app.MapControllerRoute(
                name: "default",
                pattern: "{controller}/{action=Index}/{id?}");

            // Requests that match no static file or endpoint receive index.html.
            app.MapFallbackToFile("index.html");
        }


        private static void EnsureConfigDatabaseCreated(ConfigStorageConfiguration storageConfiguration)
        {
            // An in-memory SQLite database lives only while a connection to it stays open, so the
            // opened connection is kept on the configuration object and shared through the options
            // by every context; otherwise the schema would vanish when the first context closed.
            if (storageConfiguration.DbStorageType.Equals(ClusterConfigurationStores.InMemory, StringComparison.OrdinalIgnoreCase))
            {
                storageConfiguration.DbConnection = new Microsoft.Data.Sqlite.SqliteConnection(storageConfiguration.DbConnectionString);
                storageConfiguration.DbConnection.Open();
                storageConfiguration.Options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RelationalStorageConfigContext>().UseSqlite(storageConfiguration.DbConnection).Options;
            }
            else
            {
                // File storage passes the connection string, letting each context open its own
                // connection.
                storageConfiguration.Options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RelationalStorageConfigContext>().UseSqlite(storageConfiguration.DbConnectionString).Options;
            }

            // The context is disposed right after setup; an in-memory connection passed in through
            // the options stays open because the configuration object owns it.
            using (RelationalStorageConfigContext context = new (storageConfiguration))
            {
                context.Database.EnsureCreated();

                context.Database.Migrate();
            }
        }
    }
}
