/*
 * Pairs a website's id with its name as two settable strings.
 */
namespace BelveTia.Instance.Utility
{
    public class WebsiteDetails
    {
        public string WebsiteId { get; set; }
        public string WebsiteName { get; set; }
    }
}
