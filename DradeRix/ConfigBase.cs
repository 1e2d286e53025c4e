/*
 * Base for configuration classes that reports each lookup result to Logger. A found value is
 * logged at eINFO0, and a missing one at eWARNING as the default taken. The flag is returned
 * unchanged, so callers can pass it on.
 */
using System.Xml;
using DradeRix.CommonStrings;
using DradeRix.Enum;

namespace DradeRix
{
    public abstract class ConfigBase : PropertyChangedEvent
    {
        
        public bool HandleConfig(bool tNoError, string tConfigName, object tValue)
        {
            string lSenderInfo = this.GetType() + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name;
            // An XmlNode is logged by its child count, e.g. "Node with 3 ChildNodes", instead of
            // its content.
            if (tValue is XmlNode)
                tValue = "Node with " + (tValue as XmlNode).ChildNodes.Count + " ChildNodes";

            if (tNoError)
                Logger.Log(new LogMessage("found Node '" + tConfigName + "' Value: '" + tValue + "'", eLogLvl.eINFO0, lSenderInfo));
            else
                Logger.Log(new LogMessage("cant find " + tConfigName + " --> take DefaultValue: '" + tValue + "'", eLogLvl.eWARNING, lSenderInfo));

            return tNoError;
        }
    }
}
