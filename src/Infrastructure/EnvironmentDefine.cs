/*
 * Holds one key/value environment define; the parameterless constructor sets both to empty
 * strings.
 */
namespace SourceGenerator.Infrastructure;

public sealed class EnvironmentDefine
{
    public string Key { get; init; }
    public string Value { get; init; }

    public EnvironmentDefine()
    {
        Key = string.Empty; Value = string.Empty;
    }

    public EnvironmentDefine(string _key, string _value)
    {
        Key = _key;
        Value = _value;
    }
}
