/*
 * Holds session, device, locale and other identifier values as plain public fields, with no
 * behaviour of its own.
 */
namespace SharedLogicUtils.DataTypes.ClientAnalytics
{
    public class ClientAnalyticsData
    {
        public int ppID;
        public string clientSessionID;
        public string platformSessionID;
        public string deviceID;
        public string deviceOS;
        public string deviceType;
        public string idfv;
        public string locale;
        public string skuID;
        public string ptcsGuid;
    }
}
