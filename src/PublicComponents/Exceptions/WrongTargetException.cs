/*
 * Exception for a rejected device target, with optional message and inner cause, such as a null
 * target.
 */
using System;

namespace SourceGenerator.PublicComponents.Exceptions;

public class WrongTargetException : Exception
{
    public WrongTargetException() : base() { }
    public WrongTargetException(string message) : base(message) { }
    public WrongTargetException(string message, Exception inner) : base(message, inner) { }
}
