/*
 * Exception whose message is the DupIdsAtTarget resource format filled with the duplicated id.
 */
using SourceGenerator.Properties;

namespace SourceGenerator.PublicComponents.Exceptions;

public class TargetExceptionDuplicatedID : Exception
{
    public TargetExceptionDuplicatedID(string id) : base(string.Format(Strings.DupIdsAtTarget, id)) { }
}
