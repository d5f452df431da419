/*
 * Holds the result of a proxy choice: whether to use a proxy, whether it fell back, why, and
 * display text.
 */
namespace PrineTo.Services
{
    public sealed class ProxyDecision
    {
        internal Download.ProxyAddress Address { get; set; }
        public bool UseProxy { get; internal set; }
        public bool FellBack { get; internal set; }
        public string Reason { get; internal set; } = "";
        /// <summary>
        /// This returns an empty string when no address is set.
        /// </summary>
        public string ProxyDisplay { get { return Address?.Display ?? ""; } }
    }
}
