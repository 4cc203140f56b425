using System;

namespace SourceGenerator.Domain.Logger
{
    /// <summary>
    /// implemintation of ISourceGenLogger for Console oriented application.
    /// </summary>
    public sealed class ConsoleSourceGenLogger : ISourceGenLogger
    {
        ///<inheritdoc/>
        public void Log(string message)
            => Console.WriteLine("SrcGen(" + DateTime.Now.ToString("HH:mm:ss") + "):" + message);

        ///<inheritdoc/>
        public void Log(string message, Exception exception)
            => Console.WriteLine("SrcGen(" + DateTime.Now.ToString("HH:mm:ss") + "):" + message + " Exception:" + exception.ToString());

        ///<inheritdoc/>
        public void Log(Message message)
            => Console.WriteLine(string.Format("SrcGen({0}: MESSAGE(Code:{1},Ser:{2},Cat:{3},Source:{4})=>{5}",

                DateTime.Now.ToString("HH:mm:ss"),
                message.Code,
                message.Servenity.ToString(),
                message.Сategory.ToString(),
                message.InstanceName,
                message.Text));
    }
}
