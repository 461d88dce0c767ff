/*
 * Exposes a configuration element collection of CollisionGroup entries that the configuration
 * system fills from the config file, identifying each entry by its PhiList value.
 */
using System.Configuration;

namespace BraraTo.VNServer.Utilities.Configuration
{
    public class CollisionGroups : ConfigurationElementCollection
    {
        public CollisionGroup this[int index]
        {
            get { return BaseGet(index) as CollisionGroup; }
            // Setting an occupied index removes the element there first, so the new one takes that
            // slot instead of pushing the old one one place along.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new CollisionGroup();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((CollisionGroup)element).PhiList;
        }
    }
}
