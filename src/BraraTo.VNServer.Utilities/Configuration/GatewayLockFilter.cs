/*
 * Maps one config element with two required string attributes, a list of gateway phis and a list
 * of allowed lock Ids, returned as raw text without parsing into numbers.
 */
using System.Configuration;

namespace BraraTo.VNServer.Utilities.Configuration
{
    public class GatewayLockFilter : ConfigurationElement
    {
        #region Public Properties

        [ConfigurationProperty("gatewayPhiList", IsRequired = true)]
        public string GatewayPhiList
        {
            get { return (string)this["gatewayPhiList"]; }
        }

        [ConfigurationProperty("allowedLockIdList", IsRequired = true)]
        public string LockIdList
        {
            get { return (string)this["allowedLockIdList"]; }
        }

        #endregion
    }
}
