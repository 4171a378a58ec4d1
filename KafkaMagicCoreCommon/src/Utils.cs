/*
 * Builds JavaScript source for message filters and automation scripts, and provides small helpers
 * for hashing strings, serializing message context and validating topic names. The filter wrapper
 * takes the context as JSON produced by the Json extension, plus the message as JSON text, and
 * rebuilds them as JavaScript objects before calling the user code.
 */
using KafkaMagic.Core.Types.Query;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KafkaMagic.Core.Common
{
    public static class Utils
    {
        public static string CreateFilterFunctionString(string filterJavaScript, string filterFunctionName)
        {
            return "function MagicMessageFilter_BB0D322BD8EB403D(Context){" + filterJavaScript + " \r\n// */\r\n}\r\n" +
                "function " + filterFunctionName + "(contextJson_BB0D322BD8EB403D, messageJson_BB0D322BD8EB403D) { \r\n" +
                "let context = JSON.parse(contextJson_BB0D322BD8EB403D);\r\n" +
                "context.Timestamp = new Date(context.Timestamp);\r\n" +
                "if(!!messageJson_BB0D322BD8EB403D){try {context.Message = JSON.parse(messageJson_BB0D322BD8EB403D);} catch (er) { context.Message = messageJson_BB0D322BD8EB403D; } }\r\n" +
                "else{ context.Message = messageJson_BB0D322BD8EB403D; }\r\n" +
                "return MagicMessageFilter_BB0D322BD8EB403D(context); \r\n" +
                "}";
        }

        public static string ReadAutomationScriptFile(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        public static string CreateAutomationScript(string automationScript, string fileContent, string executeFunctionName = null)
        {
            if (!string.IsNullOrWhiteSpace(executeFunctionName))
            {
                fileContent = fileContent.Replace("_automationScriptExecute_BB0D322BD8EB403D", executeFunctionName);
            }
            // The script is inserted after the rename so that any placeholder name inside the
            // user's script text is not replaced as well.
            return fileContent.Replace("/*AutomationScriptText*/", automationScript); // this line must be in the end of this method.
        }

        public static string UniqueHash(this string value)
        {
            // Each character is added and then multiplied in unchecked ulong arithmetic that wraps
            // on overflow; the result is deterministic for equal strings but is not guaranteed
            // unique.
            ulong hashedValue = 3074457345618258791L;
            for (int i = 0; i < value.Length; i++)
            {
                hashedValue += value[i];
                hashedValue *= 3074457345618258799L;
            }
            return hashedValue.ToString();
        }

        public static string Json(this MessageContext context)
        {
            return JsonConvert.SerializeObject(new
            {
                context.Headers,
                Key = context.Key?.Select(k => (long)k),
                context.Offset,
                context.Partition,
                Timestamp = context.Timestamp.ToUniversalTime(),
                context.Topic,
            });
        }

        public static string ValidateTopicName(string topicName, string method)
        {
            // Returns an error message prefixed with the method name, or null when the name is
            // valid; for example "orders.v1" passes, while "orders v1" fails the pattern because
            // of the space.
            if (string.IsNullOrWhiteSpace(topicName)) return $"{method}: Topic name is empty.";
            if (topicName.Length > 249) return $"{method}: Topic name max length is 249 chars.";
            if (!Regex.IsMatch(topicName, "^[a-zA-Z0-9\\._\\-]+$")) return $"{method}: Only letters, digits, . (dot), _ (underscore), and - (minus) can use used in topic name.";
            return null;
        }
    }
}
