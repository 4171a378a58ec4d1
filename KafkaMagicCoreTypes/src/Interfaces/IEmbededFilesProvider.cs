/*
 * Declares reading an automation function and named resource files as text.
 */
namespace KafkaMagic.Core.Types.Interfaces;

public interface IEmbededFilesProvider
{
    string GetAutomationFunction();
    string ReadFileAsResource(string fileName);
}
