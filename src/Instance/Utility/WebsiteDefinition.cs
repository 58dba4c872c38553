namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// One website of the web server, as the installer's website list shows it.
    /// </summary>
    public class WebsiteDefinition
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public int EntryOrder { get; set; }
    }
}
