/*
 * Declares the logger severity levels, a message template with its placeholder field names, the
 * default logger category, and an interface with Log, Warning, Error and Fatal methods that each
 * take one message string.
 */
using SourceGenerator.Properties;

namespace SourceGenerator.Domain.Logger;

public enum ConsoleLoggerLevel
{
    Information,
    Warning,
    Error,
    Panic
};

public static class LoggerConstants
{
    private const string SourceGeneratorLoggerCategoryName = "SourceGeneratorLib";

    /// <summary>
    /// Each placeholder in this template matches one of the field-name properties below.
    /// </summary>
    public static string GetLogFormat => "[{Category}][{LoggerLevel}] - {Message} {Details}";
    public static string CategoryField => "Category";
    public static string LoggerLevelField => "LoggerLevel";
    public static string MessageField => "Message";
    public static string DetailField => "Details";

    public static string CreateLoggerMessage => Strings.LoggerCreated;
    public static string DefaultLoggerCategory => SourceGeneratorLoggerCategoryName;
}

public interface ILogger
{
    void Log(string message);
    void Warning(string message);
    void Error(string message);

    void Fatal(string message);
}
