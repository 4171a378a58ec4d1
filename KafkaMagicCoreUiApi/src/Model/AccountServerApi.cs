using Newtonsoft.Json;
using System.Linq;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Data Account server URL
    /// </summary>
    public class AccountServerUrls
    {

        /// <summary>
        /// URL for the request App Token API
        /// </summary>
        public const string RequestAppTokenUrl = "https://account.vendor.example/api/pro/request";

        /// <summary>
        /// URL for the post key form
        /// </summary>
        public const string EnterKeyUrl = "https://account.vendor.example/api/pro/key";

        /// <summary>
        /// URL for the get App Token API
        /// </summary>
        public const string GetAppTokenApi = "https://account.vendor.example/api/pro/app";


        /// <summary>
        /// URL for the request refreshed App Token API
        /// </summary>
        public const string RefreshAppTokenApi = "https://account.vendor.example/api/pro/refresh";

        /// <summary>
        /// URL for the request checkout form
        /// </summary>
        public const string SubscribeUrl = "https://account.vendor.example/api/pro/subscribe";

        /// <summary>
        /// URL for the subscriptions query API
        /// </summary>
        public const string SubscriptionsUrl = "https://account.vendor.example/api/pro/subscriptions";


        /// <summary>
        /// B2C signout redirect url
        /// </summary>
        public const string SignoutUrl = "https://account.vendor.example/AzureADB2C/Account/SignOut";



        /// <summary>
        /// URL for the request App Token API
        /// </summary>
        public string requestAppTokenUrl { get => RequestAppTokenUrl; }

        /// <summary>
        /// URL for the post key form
        /// </summary>
        public string enterKeyUrl { get => EnterKeyUrl; }

        /// <summary>
        /// URL for the request checkout form
        /// </summary>
        public string subscribeUrl { get => SubscribeUrl; }

        /// <summary>
        /// subscriptions query API
        /// </summary>
        public string subscriptionsUrl { get => SubscriptionsUrl; }


        /// <summary>
        /// sign out
        /// </summary>
        public string signoutUrl { get => SignoutUrl; }
    }

    /// <summary>
    /// Data service endpoints
    /// </summary>
    public class DataProviderApiUrls
    {
        /// <summary>
        /// URL for the infofiles controller
        /// </summary>
        public const string InfoFiles = "api/settings/info";
        /// <summary>
        /// Each lower-case property returns its constant. Newtonsoft serializes properties but not
        /// const fields, so only these properties carry the routes when an instance is serialized.
        /// </summary>
        public string infoFiles { get => InfoFiles; }

        /// <summary>
        /// URL for the latest available version
        /// </summary>
        public const string LatestVersion = "api/settings/version";
        public string latestVersion { get => LatestVersion; }

        /// <summary>
        /// URL for the get list of cluster configuration items
        /// </summary>
        public const string ClusterConfigItems = "api/clusterconfig/getlist";
        /// <summary>
        /// Routes are relative paths with no leading slash.
        /// </summary>
        public string clusterConfigItems { get => ClusterConfigItems; }

        /// <summary>
        /// URL for save cluster configuration
        /// </summary>
        public const string SaveClusterConfiguration = "api/clusterconfig/save";
        /// <summary>
        /// Changing a constant changes both server-side uses and the value serialized to clients.
        /// </summary>
        public string saveClusterConfiguration { get => SaveClusterConfiguration; }

        /// <summary>
        /// URL for read clusrer configuration
        /// </summary>
        public const string ReadClusterConfiguration = "api/clusterconfig/read";
        public string readClusterConfiguration { get => ReadClusterConfiguration; }

        /// <summary>
        /// URL for delete clusrer configuration
        /// </summary>
        public const string DeleteClusterConfiguration = "api/clusterconfig/delete";
        public string deleteClusterConfiguration { get => DeleteClusterConfiguration; }

        /// <summary>
        /// URL for verify clusrer configuration
        /// </summary>
        public const string VerifyClusterConfiguration = "api/clusterconfig/verify";
        public string verifyClusterConfiguration { get => VerifyClusterConfiguration; }

        /// <summary>
        /// URL for the get cluster metadata
        /// </summary>
        public const string GetClusterMetadata = "api/cluster/metadata";
        /// <summary>
        /// Cluster-level routes share the "api/cluster" prefix.
        /// </summary>
        public string getClusterMetadata { get => GetClusterMetadata; }

        /// <summary>
        /// URL for the get topic boundaries
        /// </summary>
        public const string GetTopicBoundaries = "api/topic/boundaries";
        /// <summary>
        /// Topic query, publish, create and delete routes share the "api/topic" prefix.
        /// </summary>
        public string getTopicBoundaries { get => GetTopicBoundaries; }

        /// <summary>
        /// URL for the start of the topic query
        /// </summary>
        public const string StartTopicQuery = "api/topic/querystart";
        /// <summary>
        /// Starting a query returns without results; info, results, cancel and delete are separate
        /// routes.
        /// </summary>
        public string startTopicQuery { get => StartTopicQuery; }

        /// <summary>
        /// URL for the start of the moving operation
        /// </summary>
        public const string StartMoving = "api/topic/movingstart";
        public string startMoving { get => StartMoving; }

        /// <summary>
        /// URL for the cancel of the topic query
        /// </summary>
        public const string CancelTopicQuery = "api/topic/querycancel";
        public string cancelTopicQuery { get => CancelTopicQuery; }


        /// <summary>
        /// URL for the query info from of the topic query
        /// </summary>
        public const string GetTopicQueryInfo = "api/topic/queryinfo";
        public string getTopicQueryInfo { get => GetTopicQueryInfo; }

        /// <summary>
        /// URL for the query results of the topic query
        /// </summary>
        public const string GetTopicQueryResults = "api/topic/queryresults";
        public string getTopicQueryResults { get => GetTopicQueryResults; }


        /// <summary>
        /// URL for the delete for results of the topic query
        /// </summary>
        public const string DeleteTopicQueryResults = "api/topic/querydelete";
        public string deleteTopicQueryResults { get => DeleteTopicQueryResults; }


        /// <summary>
        /// URL for the list all schemas
        /// </summary>
        public const string ListSchemaSubjects = "api/cluster/schemas";
        /// <summary>
        /// Schema routes sit under "api/cluster/schema", except the subject list, which is
        /// "api/cluster/schemas".
        /// </summary>
        public string listSchemaSubjects { get => ListSchemaSubjects; }

        /// <summary>
        /// URL for the list all versions of a schema
        /// </summary>
        public const string ListSchemaSubjectVersions = "api/cluster/schema/versions";
        public string listSchemaSubjectVersions { get => ListSchemaSubjectVersions; }

        /// <summary>
        /// URL for the read a schema registry subject schema data
        /// </summary>
        public const string GetSchemaData = "api/cluster/schema/data";
        public string getSchemaData { get => GetSchemaData; }

        /// <summary>
        /// URL for the validate schema (compatibility)
        /// </summary>
        public const string ValidateSchema = "api/cluster/schema/validate";
        public string validateSchema { get => ValidateSchema; }


        /// <summary>
        /// URL for the create schema version
        /// </summary>
        public const string CreateSchemaVersion = "api/cluster/schema/createversion";
        public string createSchemaVersion { get => CreateSchemaVersion; }

        /// <summary>
        /// URL for the create schema 
        /// </summary>
        public const string CreateSchema = "api/cluster/schema/create";
        public string createSchema { get => CreateSchema; }



        /// <summary>
        /// URL for the delete schema version
        /// </summary>
        public const string DeleteSchemaVersion = "api/cluster/schema/deleteversion";
        public string deleteSchemaVersion { get => DeleteSchemaVersion; }

        /// <summary>
        /// URL for the get global compatibility
        /// </summary>
        public const string GetGlobalCompatibility = "api/cluster/schema/getcompatibility";
        public string getGlobalCompatibility { get => GetGlobalCompatibility; }

        /// <summary>
        /// URL for the delete all schema versions
        /// </summary>
        public const string DeleteSchema = "api/cluster/schema/delete";
        public string deleteSchema { get => DeleteSchema; }


        /// <summary>
        /// URL for the get app token
        /// </summary>
        public const string GetAppToken = "api/account/apptoken";
        /// <summary>
        /// Local account routes, distinct from the absolute account-server URLs above.
        /// </summary>
        public string getAppToken { get => GetAppToken; }

        /// <summary>
        /// URL for the refresh app token
        /// </summary>
        public const string RefreshAppToken = "api/account/refreshtoken";
        public string refreshAppToken { get => RefreshAppToken; }


        /// <summary>
        /// URL publish message to a topic
        /// </summary>
        public const string PublishToTopic = "api/topic/publish";
        public string publishToTopic { get => PublishToTopic; }


        /// <summary>
        /// URL to delete a topic
        /// </summary>
        public const string DeleteTopic = "api/topic/delete";
        public string deleteTopic { get => DeleteTopic; }

 
        /// <summary>
        /// URL to create a topic
        /// </summary>
        public const string CreateTopic = "api/topic/create";
        public string createTopic { get => CreateTopic; }




        /// <summary>
        /// URL for the start of the automation script
        /// </summary>
        public const string StartAutomationScript = "api/script/start";
        /// <summary>
        /// Script routes share the "api/script" prefix: start, results and cancel.
        /// </summary>
        public string startAutomationScript { get => StartAutomationScript; }


        /// <summary>
        /// URL for the get automation script results
        /// </summary>
        public const string GetAutomationScriptResults = "api/script/results";
        public string getAutomationScriptResults { get => GetAutomationScriptResults; }


        /// <summary>
        /// URL for the cancel of the automation script
        /// </summary>
        public const string CancelAutomationScript = "api/script/cancel";
        public string cancelAutomationScript { get => CancelAutomationScript; }
    }

}
