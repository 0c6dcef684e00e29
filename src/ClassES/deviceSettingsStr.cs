/*
 * One set of device settings, filled by String2DevSettings from {ParSetStr}/{ParSetInt} text and
 * written back by GetAllSettingsAsString; version and features hold the string entries, and freq
 * and fs take numbered entries such as fr7 and fs15.
 */
namespace PriroVan
{
    public struct deviceSettingsStr
    {
        public string version;
        public string features;
        public uint pairingCode;
        public uint noOfCPPMChannels;
        public uint powerSelChannel;
        public uint rssiChannel;
        public uint txMinPower;
        public uint txMidPower;
        public uint txMaxPower;
        public uint serialPortSpeed;
        public uint serialMode;
        public uint[] freq;
        public uint timeToFS;
        public uint protocol;
        public uint devThreshold;
        public uint stdTelFrmRate;
        public uint lowTelFrmRate;
        public uint rssiType;
        public uint lbeep;
        public uint racem;
        public uint wdTime;
        public uint fsDontT;
        public uint m0PWMChn;
        public uint m1PWMChn;
        public uint silentMode;
        public uint beaFreq;
        /// <summary>
        /// String2DevSettings turns fs values under 800, or missing ones, into 1000.
        /// </summary>
        public uint[] fs;
    }
}
