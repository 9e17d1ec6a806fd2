/*
 * Pairs a display label with a website address; both start as empty strings.
 */
namespace LittleHelper
{
    public class WebsiteInfo
    {
        public string label { get; set; } = "";

        public string websiteURL { get; set; } = "";
    }
}
