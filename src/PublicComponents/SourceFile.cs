namespace SourceGenerator.PublicComponents;

/// <summary>
/// Represents a source file.
/// </summary>
public sealed class SourceFile(string _name, byte[] _source)
{
    /// <summary>
    /// Gets the name of the source file.
    /// </summary>
    public string Name { get; } = _name;

    /// <summary>
    /// Gets the source code as a byte array.
    /// </summary>
    public byte[] Source { get; } = _source;
}
