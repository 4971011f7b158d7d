/*
 * Reads upgrade settings from XML files in the application's base directory, and pstFlag picks
 * between two file sets. GetInstallCommand returns the text of the node named after the product.
 * CompareVersion decides from the Library attributes whether the current version falls outside a
 * version range. IsForceUpdate reads the ForceUpdating attribute. Each method catches and logs its
 * exceptions and returns a default value.
 */
using System;
using System.IO;
using System.Xml;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using GarneVel.DeployAssistant.Utilities;
using GarneVel.DeployAssistant.LibraryUpgrade;


namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    internal class XmlHelper
    {
        public static string GetInstallCommand(bool pstFlag, string productName)
        {
            Logger.Log(LogSeverity.Information, "GetInstallCommand.Entry:"+ productName);
            string ret = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(productName))
                {
                    Logger.Log(LogSeverity.Error, "GetInstallCommand productName is null, return");
                    return string.Empty;
                }
                // The XPath is config/ProductName/<productName>, so the product name becomes an
                // element name.
                var node = XmlDomHelper.ReadSingleNode(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag? Constants.InstallCommandXml_PST2 : Constants.InstallCommandXml_LES4), "config/ProductName/" + productName);
                // A missing node gives null, not an empty string.
                ret = node?.InnerText;
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "GetInstallCommand has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "GetInstallCommand.Entry: " + ret);
            return ret;

        }

        public static bool CompareVersion(bool pstFlag, Version currVersion)
        {
            Logger.Log(LogSeverity.Information, "CompareVersion.Entry");
            bool ret = true;
            // Without pstFlag the method returns true without reading any file.
            if (!pstFlag)
            {
                return ret;
            }
            try
            {
                var node = XmlDomHelper.ReadSingleNode(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag ? Constants.UpgrdeXml_PST2 : Constants.UpgrdeXml_LES4), "config/Library");
                var xmlAttribute = node?.Attributes;
                if (xmlAttribute == null)
                {
                    throw new Exception("CompareVersion Library xmlAttribute is null");
                }
                string min_Version = string.Empty, max_Version = string.Empty;
                foreach (XmlAttribute attribute in xmlAttribute)
                {
                    if(attribute.Name == "LBNeedUpdateMinVer")
                    {
                        min_Version = attribute.Value;
                    }else if(attribute.Name == "LBNeedUpdateMaxVer")
                    {
                        max_Version = attribute.Value;
                    }
                }
                if(min_Version == string.Empty)
                {
                    throw new Exception("CompareVersion min_version is empty");
                }

                // Example: with a min of 1.2.0 and a max of 1.5.0, a current version of 1.3.0 is
                // inside the range and gives false, while 1.6.0 gives true. An absent max leaves
                // an empty string, so Version.Parse throws and the method returns true. Any other
                // exception also returns true.
                if(currVersion >= Version.Parse(min_Version) && currVersion <= Version.Parse(max_Version))
                {
                    ret = false;
                }
                // Logs both comparisons, parsing the two versions again.
                Logger.Log(LogSeverity.Information, string.Format("{0} - {1}", currVersion >= Version.Parse(min_Version), currVersion <= Version.Parse(max_Version)));
                Logger.Log(LogSeverity.Information, string.Format("CompareVersion min_Version:{0},max_Version:{1}, currVersion:{2}, allgrowUpdate:{3}",
                    min_Version, max_Version, currVersion.ToString(), ret));
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "CompareVersion has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "CompareVersion.Exit");
            return ret;
        }

        public static bool IsForceUpdate(bool pstFlag)
        {
            Logger.Log(LogSeverity.Information, "IsForceUpdate.Entry");
            bool ret = false;
            try
            {
                var node = XmlDomHelper.ReadSingleNode(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag ? Constants.UpgrdeXml_PST2 : Constants.UpgrdeXml_LES4), "config/Library");
                var xmlAttribute = node?.Attributes;
                if (xmlAttribute == null)
                {
                    throw new Exception("IsForceUpdate Library xmlAttribute is null");
                }
                foreach (XmlAttribute attribute in xmlAttribute)
                {
                    // Only the exact text "1" counts as forced. The first ForceUpdating attribute
                    // ends the search, and if it is absent the result is false.
                    if (attribute.Name == "ForceUpdating")
                    {
                        ret = attribute.Value == "1";
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "IsForceUpdate has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "IsForceUpdate.Exit");

            return ret;
        }
    }
}
