/*
 * Maps the "virtualNetworkServer" section of the application configuration file, exposing
 * transmission settings, gateway lock filters and three scalar options with defaults that apply
 * when their attributes are absent. Settings looks the section up through ConfigurationManager on
 * each access and throws instead of returning null.
 */
using System.Configuration;
using BraraTo.VNServer.Utilities.Configuration;


namespace BraraTo.VNServer.Utilities
{
    public class VnServerSection : ConfigurationSection
    {
        private const string SectionName = "virtualNetworkServer";
        
        #region Static methods

        /// <summary>
        /// Gets the application instance settings. 
        /// </summary>
        public static VnServerSection Settings
        {
            get
            {
                // "as" turns a section registered under another type into null, so both a missing
                // and a mistyped section end in ConfigurationErrorsException.
                var section = ConfigurationManager.GetSection(SectionName) as VnServerSection;
                if (section == null)
                {
                    throw new ConfigurationErrorsException(string.Format("Section {0} missing or not properly configured in configuration file.", SectionName));
                }
                return section;
            }
        }

        #endregion


        #region Properties
        #region Public

        /// <summary>
        /// Returns the configured network settings section. 
        /// </summary>
        [ConfigurationProperty("transmission", IsRequired = false)]
        public TransmissionSettings Transmission
        {
            get { return (TransmissionSettings)this["transmission"]; }
        }

        [ConfigurationProperty("gatewayLockFilters", IsRequired = false)]
        public GatewayLockFilters GatewayLockFilters
        {
            get { return (GatewayLockFilters)this["gatewayLockFilters"]; }
        }

        [ConfigurationProperty("useWavenetForCommNodeServer", IsRequired = false, DefaultValue = false)]
        public bool UseWavenetForCommNodeServer
        {
            get { return (bool)this["useWavenetForCommNodeServer"]; }
        }

        /// <summary>
        /// The default 0 applies when the attribute is missing; no range check happens here, so any
        /// int in the file is returned as is.
        /// </summary>
        [ConfigurationProperty("compactCacheDatabaseVersion", IsRequired = false, DefaultValue = 0)]
        public int CompactCacheDatabaseVersion
        {
            get { return (int) this["compactCacheDatabaseVersion"]; }
        }

        /// <summary>
        /// The default -1 equals the value DatabaseConnectorBase's constructor without a timeout
        /// uses to leave a command's CommandTimeout unset, and that class treats any negative value
        /// the same way.
        /// </summary>
        [ConfigurationProperty("lsmCommandTimeout", IsRequired = false, DefaultValue = -1)]
        public int LsmCommandTimeout
        {
            get { return (int) this["lsmCommandTimeout"]; }
        }

        #endregion
        #endregion
    }
}
