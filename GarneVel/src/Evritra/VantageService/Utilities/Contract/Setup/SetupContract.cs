/*
 * Setup data types serialized through Serialization<T>; without JsonProperty their JSON names are
 * the property names, such as "StepName".
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.Setup
{
    /// <summary>
    /// Written as numbers by default: ManualSetup is 0 and AutoUpgrade is 1.
    /// </summary>
    public enum DeploymentType
    {
        ManualSetup,
        AutoUpgrade
    }

    public class ProgressReport : Serialization<ProgressReport>
    {
        public int Percentage { get; set; }

        public string StepName { get; set; }
    }

    public class ExceptionReport : Serialization<ExceptionReport>
    {
        public string ExceptionMessage { get; set; }

        public string ExceptionType { get; set; }
    }

    public class SetupResult : Serialization<SetupResult>
    {
        public bool Succeed { get; set; }

        /// <summary>
        /// Nested as a JSON object, or null when it is not set.
        /// </summary>
        public ExceptionReport LastException { get; set; }
    }
}
