/*
 * Plain data for a status message: severity, category, code, text and source instance name, all
 * set only at initialization.
 */
namespace SourceGenerator.Domain.Logger
{
    public enum Serverity
    {
        Error,
        Warning
    }


    public enum Category
    {
        SourceGenerator=0,
    }

    public class Message
    {
        public Category Сategory { get; init; }
        public string InstanceName { get; init; }
        public int Code { get; init; }
        public string Text { get; init; }

        public Serverity Servenity { get; init; }
    }

}
