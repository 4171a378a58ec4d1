/*
 * Reads text files compiled into the executing assembly as resources and returns their contents.
 * GetAutomationFunction loads one fixed script by passing its name through ReadFileAsResource.
 */
using KafkaMagic.Core.Types.Interfaces;
using Microsoft.Extensions.FileProviders;
using System.IO;
using System.Reflection;

namespace KafkaMagic.Core.UiApi.Logic
{
    /// <summary>
    /// reads files embedded in the assembly
    /// </summary>
    public class EmbededFilesProvider : IEmbededFilesProvider
    {
        /// <summary>
        /// read file from assembly resources
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string ReadFileAsResource(string fileName)
        {
            var embeddedProvider = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());

            // The lookup name is the caller's name with Core.UiApi. in front, so the shortcut
            // below asks for Core.UiApi.AutomationFunction.js.
            var fileInfo = embeddedProvider.GetFileInfo($"Core.UiApi.{fileName}");
            using (var stream = fileInfo.CreateReadStream())
            using (var reader = new StreamReader(stream))
            {
                // The whole resource is read as one string, and the reader and stream are both
                // disposed when it returns.
                return reader.ReadToEnd();
            }
        }

        public string GetAutomationFunction()
        {
            return ReadFileAsResource("AutomationFunction.js");
        }
    }
}
