using System.Collections.Generic;

namespace RentaTro
{
    /// <summary>
    /// One middleware's fragment of the detection JSON, typed.
    /// </summary>
    internal class SCardMiddlewareDetails
    {
        #region Properties
        public bool Detected { get; set; }

        public string UUID { get; set; }

        public string Name { get; set; }

        public string Publisher { get; set; }

        public string Platform { get; set; }

        public string DisplayVersion { get; set; }

        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        public string Revision { get; set; }

        public string BuildNo { get; set; }

        #endregion //Properties
    }

    /// <summary>
    /// The detected middlewares keyed by tag, and the series 08 state derived from them.
    /// </summary>
    internal class DetectedSCardMiddlewares
    {
        #region Properties
        public Dictionary<string, SCardMiddlewareDetails> Middlewares { get; } = new Dictionary<string, SCardMiddlewareDetails>();

        public bool IsGemaltoMiddlewareInstalled
        {
            get
            {
                return IsDetected("GemaltoMiddleware");
            }
        }

        /// <summary>
        /// Series 08 is the AWP middleware, searched under the OTMiddleware tag.
        /// </summary>
        public bool IsSeries08MiddlewareInstalled
        {
            get
            {
                return IsDetected("OTMiddleware");
            }
        }

        public bool IsSeries08MiddlewareEnabled { get; set; }

        #endregion //Properties

        private bool IsDetected(string tag)
        {
            SCardMiddlewareDetails details;
            return Middlewares.TryGetValue(tag, out details) && details.Detected;
        }
    }
}
