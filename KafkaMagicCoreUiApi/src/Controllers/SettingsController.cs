/*
 * Serves the UI's startup data over HTTP: TypeScript definition files read through the embedded
 * files provider, two delete flags from configuration, and remote version and info files fetched
 * from `BranchConfig.PublicHost` through `InfoFilesService`. `GetInfoFiles` reads `info.json`
 * first, then starts one fetch per info slot and waits for them together before mapping each task
 * to a string. Nearly every failure degrades to an empty string, a fallback value or null instead
 * of an error response.
 */
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.UiApi.Logic;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Controllers
{
    [ApiController]
    [Route("")]
    public class SettingsController : ControllerBase
    {
        private readonly InfoFilesService _infoService;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly IEmbededFilesProvider _filesProvider;

        public SettingsController(InfoFilesService infoService, 
            Microsoft.Extensions.Configuration.IConfiguration config,
            IEmbededFilesProvider filesProvider)
        {
            _infoService = infoService;
            _config = config;            
            _filesProvider = filesProvider;
        }

        [HttpGet]
        [Route("api/settings/get")]
        public PlatformSettingsResponse GetSystemSettings()
        {
            // Each definition file is read in its own try block, so a missing or unreadable file
            // becomes an empty string without losing the other two.
            string javaScriptTypes;
            try
            {
                javaScriptTypes = _filesProvider.ReadFileAsResource("lib.es5.d.ts");
            }
            catch
            {
                javaScriptTypes = "";
            }

            string scriptTypes;
            try
            {
                scriptTypes = _filesProvider.ReadFileAsResource("ScriptEditorTypes.d.ts");
            }
            catch
            {
                scriptTypes = "";
            }

            string queryTypes;
            try
            {
                queryTypes = _filesProvider.ReadFileAsResource("QueryEditorTypes.d.ts");
            }
            catch
            {
                queryTypes = "";
            }

            // `TryParse` yields false when the key is absent or holds anything other than a
            // case-insensitive "true", so deletion stays disabled unless configuration enables it.
            bool.TryParse(_config["ALLOW_TOPIC_DELETE"], out var allowTopicDelete);
            bool.TryParse(_config["ALLOW_SCHEMA_DELETE"], out var allowSchemaDelete);

            return new PlatformSettingsResponse
            {
                AllowTopicDelete = allowTopicDelete,
                AllowSchemaDelete = allowSchemaDelete,
                AccountUrls = new AccountServerUrls(),
                Urls = new DataProviderApiUrls(),
                JavaScriptTypes = javaScriptTypes,
                QueryTypes = queryTypes,
                ScriptTypes = scriptTypes,
            };
        }

        [HttpPost]
        [Route("api/settings/version")]
        public async Task<string> GetLatestVersion()
        {
            var url = $"{BranchConfig.PublicHost}/files/version.json";
            try
            {
                return await _infoService.GetFileContent(url);
            }
            catch 
            {
                return "{\"version\": \"1.0.0.0\"}";
            }
        }

        [HttpPost]
        [Route("api/settings/info")]
        public Task<InfoFilesContent> GetInfoContent()
        {
            return GetInfoFiles();
        }

        private async Task<InfoFilesContent> GetInfoFiles()
        {
            var url = $"{BranchConfig.PublicHost}/files/info.json";
            // Both stay null if the fetch or deserialization throws. If only the
            // `BranchConfig.Version` parse throws, `infoFiles` is already set but `currentVersion`
            // remains null when passed to `GetFilePath`.
            InfoFilesJson infoFiles = null;
            Version currentVersion = null;
            try
            {
                var json = await _infoService.GetFileContent(url);
                infoFiles = Newtonsoft.Json.JsonConvert.DeserializeObject<InfoFilesJson>(json);
                
                currentVersion = new Version(BranchConfig.Version);
            }
            catch {}

            // Each `GetCurrentInfoFile` call starts its fetch immediately, so the six downloads
            // run concurrently rather than one after another.
            var tasks = new List<Task<string>>();

            var tHome1 = GetCurrentInfoFile(infoFiles?.Home1, currentVersion);
            if (tHome1 != null)
                tasks.Add(tHome1);
            var tHome2 = GetCurrentInfoFile(infoFiles?.Home2, currentVersion);
            if (tHome2 != null)
                tasks.Add(tHome2);
            var tHome3 = GetCurrentInfoFile(infoFiles?.Home3, currentVersion);
            if (tHome3 != null)
                tasks.Add(tHome3);
            
            var tProFeatures1 = GetCurrentInfoFile(infoFiles?.Pro1, currentVersion);
            if (tProFeatures1 != null)
                tasks.Add(tProFeatures1);
            var tProFeatures2 = GetCurrentInfoFile(infoFiles?.Pro2, currentVersion);
            if (tProFeatures2 != null)
                tasks.Add(tProFeatures2);
            var tProFeatures3 = GetCurrentInfoFile(infoFiles?.Pro3, currentVersion);
            if (tProFeatures3 != null)
                tasks.Add(tProFeatures3);

            try
            {
                // `WhenAll` rethrows when any fetch faults. Swallowing that keeps the slots that
                // succeeded, since each task is inspected separately afterwards.
                await Task.WhenAll(tasks);
            }
            catch { }

            // Every task has finished by this point, so `GetTaskResult` reads `Result` without
            // blocking, and a faulted slot becomes null.
            return new InfoFilesContent
            {
                Info1 = GetTaskResult(tHome1),
                Info2 = GetTaskResult(tHome2),
                Info3 = GetTaskResult(tHome3),

                ProFeatures1 = GetTaskResult(tProFeatures1),
                ProFeatures2 = GetTaskResult(tProFeatures2),
                ProFeatures3 = GetTaskResult(tProFeatures3),
            };
        }

        /// <summary>
        /// Picks a relative path for the current version and prefixes it with the host and a slash.
        /// For example, a path "files/home1.html" is fetched from `PublicHost` +
        /// "/files/home1.html". A null, empty or whitespace path makes the task's result null
        /// without any request.
        /// </summary>
        private async Task<string> GetCurrentInfoFile(List<InfoFileDescr> fileDescrs, Version currentVersion)
        {
            var url = InfoFilesJson.GetFilePath(fileDescrs, currentVersion);
            if (!string.IsNullOrWhiteSpace(url))
            {
                url = BranchConfig.PublicHost + "/" + url;
                return await _infoService.GetFileContent(url);
            }

            return null;
        }

        /// <summary>
        /// Must be called only after the tasks have completed, otherwise Result would block.
        /// Faulted, cancelled, null, empty and whitespace results all map to null.
        /// </summary>
        private static string GetTaskResult(Task<string> task)
        {
            // Testing `IsCompletedSuccessfully` first keeps `Result` from throwing for a faulted
            // or cancelled task.
            if (task != null && task.IsCompletedSuccessfully)
            {
                if (!string.IsNullOrWhiteSpace(task.Result))
                    return task.Result;
                else
                    return null;
            }
            return null;
        }

        [HttpGet]
        [Route("api/ping")]
        public DateTimeOffset Ping()
        {
            // Returns the server's current UTC time, so a caller can see both that the API answers
            // and the server's clock.
            return DateTimeOffset.UtcNow;
        }
    }
}
