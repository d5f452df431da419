/*
 * Plain property bag with no logic: five strings and one flag, set and read together as a single
 * object.
 */
using Newtonsoft.Json;

namespace PrineTo.Services
{
    public sealed class ErrorReportContextSnapshot
    {
        public string ProjectId { get; set; }
        public string GameDirectory { get; set; }

        public string ProxyMode { get; set; }
        public string Country { get; set; }

        public string Language { get; set; }
        public bool LightMode { get; set; }
    }
}
