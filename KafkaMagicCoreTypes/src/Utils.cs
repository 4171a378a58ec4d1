/*
 * Static helpers for the script host and for input checks. They wrap a user filter in JavaScript,
 * fill an automation template, hash strings, and turn a MessageContext into JSON and a script
 * result back into one. They also validate names, compare JSON text while ignoring whitespace, and
 * shorten ClearScript errors to a script location.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Avro;
using KafkaMagic.Core.Types.Query;
using Microsoft.ClearScript;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KafkaMagic.Core.Types;

public static class Utils
{
    /// <summary>
    /// Returns source for two JavaScript functions. The user text becomes the body of an inner
    /// filter that takes Context. The outer function, named by the caller, turns Timestamp into a
    /// Date and parses a non-empty message as JSON, keeping the raw string if parsing fails. It
    /// returns null for a null or undefined result, a boolean unchanged, and any other result as a
    /// JSON string.
    /// </summary>
    public static string CreateFilterFunctionString(string filterJavaScript, string filterFunctionName)
    {
        return $"function MagicMessageFilter_BB0D322BD8EB403D(Context){{{filterJavaScript} \r\n// */\r\n}}\r\n"+
            $"function {filterFunctionName}(contextJson_BB0D322BD8EB403D, messageJson_BB0D322BD8EB403D) {{ \r\nlet context = JSON.parse(contextJson_BB0D322BD8EB403D);\r\ncontext.Timestamp = new Date(context.Timestamp);\r\nif(!!messageJson_BB0D322BD8EB403D){{try {{context.Message = JSON.parse(messageJson_BB0D322BD8EB403D);}} catch (er) {{ context.Message = messageJson_BB0D322BD8EB403D; }} }}\r\nelse{{ context.Message = messageJson_BB0D322BD8EB403D; }}\r\n"+
            $"let result = MagicMessageFilter_BB0D322BD8EB403D(context); \r\nif (result == null) {{return null;}}\r\nif (typeof result == 'boolean') {{return result;}}\r\nif (result.CopyOriginalMessageBytes) {{result.Message = null; result.CopyOriginalMessageBytes = true;}}\r\nreturn JSON.stringify(result);\r\n}}";
    }

    public static string ReadAutomationScriptFile(string filePath)
    {
        return System.IO.File.ReadAllText(filePath);
    }

    /// <summary>
    /// Renames the template's placeholder function only when a name is given, then inserts the
    /// script at the marker comment. Renaming first leaves any placeholder text inside the user
    /// script as written.
    /// </summary>
    public static string CreateAutomationScript(string automationScript, string fileContent, string? executeFunctionName = null)
    {
        if (!string.IsNullOrWhiteSpace(executeFunctionName))
        {
            fileContent = fileContent.Replace("_automationScriptExecute_BB0D322BD8EB403D", executeFunctionName);
        }
        return fileContent
            .Replace("/*AutomationScriptText*/", automationScript);
    }

    /// <summary>
    /// Folds each char into a 64-bit value that starts from a fixed seed: it adds the char code,
    /// then multiplies, and overflow wraps in the default unchecked context. Equal strings always
    /// give equal text, and an empty string gives the seed itself.
    /// </summary>
    public static string UniqueHash(this string value)
    {
        ulong hashedValue = 3074457345618258791;
        for(int i=0; i < value.Length; i++)
        {
            hashedValue += value[i];
            hashedValue *= 3074457345618258799;
        }
        return hashedValue.ToString();
    }
    
    /// <summary>
    /// Timestamp is made UTC, and the Key bytes become numbers, so Newtonsoft writes a number array
    /// instead of base64; a null key stays null. OriginalSchemaId, CopyOriginalMessageBytes and the
    /// original bytes and headers are left out.
    /// </summary>
    public static string Json(this MessageContext context)
    {
        var result = new { Timestamp = context.Timestamp.ToUniversalTime(), context.Topic, context.Partition, context.Offset, context.SchemaId, context.SchemaType, Key = context.Key?.Select(b => (long)b), context.Headers, context.Message, context.Error };
        return JsonConvert.SerializeObject(result);
    }
    
    /// <summary>
    /// Returns null when the name is valid, else the first rule it fails: empty or whitespace, over
    /// 249 chars, or a char other than a letter, digit, dot, underscore or minus. For example, my
    /// topic fails on the space.
    /// </summary>
    public static string? ValidateTopicName(string topicName)
    {
        if (string.IsNullOrWhiteSpace(topicName))
        {
            return "Topic name is empty.";
        }
        if (topicName.Length > 249)
        {
            return "Topic name max length is 249 chars.";
        }
        if (!Regex.IsMatch(topicName, @"^[a-zA-Z0-9\._\-]+$"))
        {
            return "Only letters, digits, . (dot), _ (underscore), and - (minus) can use used in topic name.";
        }
        return null;
    }
    
    /// <summary>
    /// Applies the same checks and limits as ValidateTopicName.
    /// </summary>
    public static string? ValidateSubjectName(string subjectName)
    {
        if (string.IsNullOrWhiteSpace(subjectName))
        {
            return "Subject name is empty.";
        }
        if (subjectName.Length > 249)
        {
            return "Subject name max length is 249 chars.";
        }
        if (!Regex.IsMatch(subjectName, @"^[a-zA-Z0-9\._\-]+$"))
        {
            return "Only letters, digits, . (dot), _ (underscore), and - (minus) can use used in subject name.";
        }
        return null;
    }
    
    /// <summary>
    /// A parsed token without child values, such as true, a number, null or {}, raises
    /// ApplicationException. A Message token is replaced by its text form, so an object message
    /// becomes JSON text that binds to the string Message property.
    /// </summary>
    public static MessageContext? ParseContext(this string jsonString)
    {
        var context = JToken.Parse(jsonString);
        if (!context.HasValues)
        {
            throw new ApplicationException("Invalid query: Script must return boolean or Context.");
        }
        var message = context["Message"];
        if (message != null)
        {
            context["Message"] = message.ToString();
        }
        
        return context.ToObject<MessageContext>();
    }
    
    /// <summary>
    /// Returns true for equal strings or two nulls, and false when only one is null. Otherwise all
    /// whitespace is removed before comparing, even inside string values. So { "a": 1 } equals
    /// {"a":1}, but key order still matters.
    /// </summary>
    public static bool AssertJsonEqual(string? message, string? result)
    {
        if (message == result) return true;
        if (message == null || result == null) return false;

        // Normalize both strings by removing spaces, tabs, and newlines
        string normalizedMessage = Regex.Replace(message, @"\s+", "");
        string normalizedResult = Regex.Replace(result, @"\s+", "");

        return normalizedMessage == normalizedResult;
    }
    
    public static string? ClearScriptEngineExceptionMessage(this ScriptEngineException ex)
    {
        return ClearScriptEngineExceptionMessage(ex.Message, ex.ErrorDetails);
    }

    /// <summary>
    /// Appends the first script location found in details. It tries a bare at (Script:l:c) frame,
    /// then the automation wrapper frame, then the filter frame, and strips the function name from
    /// the last two. For example, at MagicMessageFilter_BB0D322BD8EB403D (Script:3:15) yields at,
    /// two spaces, (Script:3:15). Empty details or no match return the message unchanged.
    /// </summary>
    public static string? ClearScriptEngineExceptionMessage(string message, string details)
    {
        if (!string.IsNullOrEmpty(details))
        {
            string pattern1 = @"at\s+\(Script:\d+:\d+\)";
            var match = Regex.Match(details, pattern1);
            if (match.Success)
            {
                return message + " " + match.Value;
            }
    
            string pattern2 = @"at\s+_automationScriptWrapper_BB0D322BD8EB403D\s+\(Script:\d+:\d+\)";
            var match2 = Regex.Match(details, pattern2);
            if (match2.Success)
            {
                var line = Regex.Replace(match2.Value, @"_automationScriptWrapper_BB0D322BD8EB403D", "");
                return message + " " + line;
            }
            
            string pattern3 = @"at\s+MagicMessageFilter_BB0D322BD8EB403D\s+\(Script:\d+:\d+\)";
            var match3 = Regex.Match(details, pattern3);
            if (match3.Success)
            {
                var line = Regex.Replace(match3.Value, @"MagicMessageFilter_BB0D322BD8EB403D", "");
                return message + " " + line;
            }
        }
        return message;
    }
}
