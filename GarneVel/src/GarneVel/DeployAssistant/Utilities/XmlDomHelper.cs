using System.Xml;

namespace GarneVel.DeployAssistant.Utilities
{
    public static class XmlDomHelper
    {
        /// <summary>
        /// The first node of the file that the XPath selects, or null.
        /// </summary>
        public static XmlNode ReadSingleNode(string file, string xpath)
        {
            var document = new XmlDocument();
            document.Load(file);
            return document.SelectSingleNode(xpath);
        }
    }
}
