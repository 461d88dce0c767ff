namespace BraraTo.VNServer.Utilities.Configuration
{
    public static class ConfigurationConstants
    {
        /// <summary>
        /// Maximum number of parallel transmissions.
        /// </summary>
        public const int MaxNumberOfParallelTransmissions = 40;

        /// <summary>
        /// Default number of parallel transmissions.
        /// </summary>
        public const int DefaultNumberOfParallelTransmissions = 0;

        /// <summary>
        /// Maximum number for known compact cache database versions.
        /// </summary>
        public const int MaxNumerOfCompactCacheDatabaseVersion = 5;

        /// <summary>
        /// Default number for compact cache database version.
        /// </summary>
        public const int DefaultCompactCacheDatabaseVersion = 5;
    }
}
