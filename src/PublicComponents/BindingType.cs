namespace SourceGenerator.PublicComponents
{
    /// <summary>
    /// Binding variants
    /// </summary>
    public enum BindingType
    {
        /// <summary>
        /// 'Hard wired' binding.
        /// </summary>
        Variable,
        /// <summary>
        /// Typical (string or code). 
        /// </summary>
        Value,
    }
}
