/*
 * General library exception, thrown for invalid environment defines and file paths.
 */
namespace SourceGenerator.PublicComponents.Exceptions;

public sealed class SourceGeneratorException : Exception
{
    public SourceGeneratorException() : base() { }
    public SourceGeneratorException(string message) : base(message) { }
}
