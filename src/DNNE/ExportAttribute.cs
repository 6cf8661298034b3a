namespace DNNE
{
    /// <summary>
    /// Marks a method to be exported as a native entry point.
    /// </summary>
    internal class ExportAttribute : System.Attribute
    {
        /// <summary>
        /// Name under which the method is exported to native callers.
        /// </summary>
        public string EntryPoint { get; set; }
    }
}
