/*
 * Configuration element types that bind the transmission settings, the collision groups and the
 * gateway lock filters to XML attributes and child collections. FileConfiguration reads them and
 * parses their list strings.
 */
using System.Configuration;

namespace BraraTo.VNServer.Utilities.Configuration
{
    public class TransmissionSettings : ConfigurationElement
    {
        /// <summary>
        /// When the attribute is absent, the default constant applies. FileConfiguration then caps
        /// it at the maximum.
        /// </summary>
        [ConfigurationProperty("maxNumberOfParallelTransmissions", IsRequired = false, DefaultValue = ConfigurationConstants.DefaultNumberOfParallelTransmissions)]
        public int MaxNumberOfParallelTransmissions
        {
            get { return (int)this["maxNumberOfParallelTransmissions"]; }
        }

        [ConfigurationProperty("collisionGroups", IsRequired = false)]
        [ConfigurationCollection(typeof(CollisionGroup))]
        public CollisionGroups CollisionGroups
        {
            get { return (CollisionGroups)this["collisionGroups"]; }
        }
    }

    public class CollisionGroup : ConfigurationElement
    {
        /// <summary>
        /// Required, so a collision group element without phiList fails when the configuration is
        /// loaded.
        /// </summary>
        [ConfigurationProperty("phiList", IsRequired = true)]
        public string PhiList
        {
            get { return (string)this["phiList"]; }
        }
    }

    /// <summary>
    /// Adding elements creates GatewayLockFilter instances.
    /// </summary>
    [ConfigurationCollection(typeof(GatewayLockFilter))]
    public class GatewayLockFilters : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new GatewayLockFilter();
        }

        /// <summary>
        /// The raw GatewayPhiList text is the key, so "1,2" and "1, 2" count as different filters
        /// even though they parse to the same list.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((GatewayLockFilter)element).GatewayPhiList;
        }
    }
}
