using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RentaTro
{
    #region Delegates

    /// <summary>
    /// Checks a found display name and sets the platform ("32" or "64"); false rejects the entry.
    /// </summary>
    internal delegate bool DisplayNameResultProcessorDelegate(ref string displayName, ref string platform);

    /// <summary>
    /// Splits a display version into its build and revision; false leaves both unchanged.
    /// </summary>
    internal delegate bool DisplayVersionResultProcessorDelegate(ref string displayVersion, ref string build, ref string revision);

    /// <summary>
    /// Judges a driver file found through a driver update; returns a RegSearchConstants value.
    /// </summary>
    internal delegate int OnDetectedSCardDriverDelegate(ref string tag, string filePath, FileVersionInfo fileVerInfo);

    /// <summary>
    /// Filters the accepted driver files in place; returns RegSearchConstants.FOUND or NOT_FOUND.
    /// </summary>
    internal delegate int OnFilterDetectedDelegate(ref List<FileInfoContainer> detected);

    #endregion

    /// <summary>
    /// What one uninstall-registry middleware search looks for, and how its results are judged.
    /// </summary>
    internal class JsonMiddlewareSearch
    {
        #region Properties
        public string MiddlewareTag { get; set; }

        public string PartialDisplayName { get; set; }

        public string Publisher { get; set; }

        public DisplayNameResultProcessorDelegate DisplayNameResultProcessor { get; set; }

        public DisplayVersionResultProcessorDelegate DisplayVersionResultProcessor { get; set; }

        #endregion //Properties

        public void Clear()
        {
            MiddlewareTag = null;
            PartialDisplayName = null;
            Publisher = null;
            DisplayNameResultProcessor = null;
            DisplayVersionResultProcessor = null;
        }
    }

    /// <summary>
    /// A detected driver file with the install date of the driver update that brought it.
    /// </summary>
    internal class FileInfoContainer
    {
        #region Properties
        public FileVersionInfo FileInfo { get; set; }

        /// <summary>
        /// The registry's 8-byte FILETIME (100 ns ticks since 1601, UTC).
        /// </summary>
        public byte[] InstallDate { get; set; }

        /// <summary>
        /// Seconds since 1970 (UTC) of InstallDate; 0 when it is missing or too short.
        /// </summary>
        public long InstallDateUnixTime
        {
            get
            {
                if (InstallDate == null || InstallDate.Length < sizeof(long))
                {
                    return 0;
                }

                DateTime installed = DateTime.FromFileTimeUtc(BitConverter.ToInt64(InstallDate, 0));
                return (long)(installed - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            }
        }

        #endregion //Properties
    }
}
