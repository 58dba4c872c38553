using System.Collections.Generic;

namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// The websites of the web server, in the order the installer lists them.
    /// </summary>
    public class WebsiteDefinitions : List<WebsiteDefinition>
    {
    }
}
