namespace RentaTro
{
    /// <summary>
    /// Manages details specific to supported smart cards, these details
    /// are not available in the registry or via API calls.
    /// </summary>
    internal class SupportedSCardDetails
    {
        /// <summary>
        /// A new instance starts as unknown for both features and type until set.
        /// </summary>
        public SupportedSCardDetails()
        {
            this.Features = SCardSupportedFeatures.UNKNOWN;
            this.Type = SCardType.UNKNNOWN;
        }

        #region Properties
        public SCardSupportedFeatures Features { get; set; }

        public SCardType Type { get; set; }

        #endregion //Properties
    }
}
