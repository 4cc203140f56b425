using System;

namespace SourceGenerator.Domain.Logger
{
    /// <summary>
    /// A generator oriented logger.
    /// </summary>
    public interface ISourceGenLogger
    {
        /// <summary>
        /// just to log the msg
        /// </summary>
        /// <param name="message"></param>
        void Log(string message);
        
        /// <summary>
        /// to log the exception with the comment
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        void Log(string message, Exception exception);

        /// <summary>
        /// To log the status message
        /// </summary>
        /// <param name="message"></param>
        public void Log(Message message)
        {
            // Implementers that do not override this send only Text to the string overload. Code,
            // severity, category and instance name are lost.
            Log("NEED YOGI implementation:" + message.Text);
        }
    }
}
