/*
 * Tests the text form of the settings. String2DevSettings parses {ParSetStr NAME VALUE} and
 * {ParSetInt NAME VALUE} entries into a deviceSettingsStr, repairing invalid numbers and skipping
 * broken entries. GetAllSettingsAsString writes the entries back in a fixed order, and its two
 * flags drop the leading string entries or the trailing fs block. A round trip through
 * settings.txt must return the file unchanged.
 */
using PriroVan;
using Xunit;

namespace ClassES.Tests
{
    public class SettingsTextTests
    {
        private readonly ClassDeviceAccess device = new ClassDeviceAccess();

        [Fact]
        public void String2DevSettingsReadsStringsWithSpacesAndInts()
        {
            // Everything after the name up to the closing brace is the value, so "1.2 beta" keeps
            // its space, and fr7 and fs15 land in freq[7] and fs[15].
            deviceSettingsStr settings = device.String2DevSettings(
                "{ParSetStr v. 1.2 beta}\r\n{ParSetStr f. CPPM}\r\n{ParSetInt pCode 19}\r\n{ParSetInt fr7 8704}\r\n{ParSetInt fs15 1500}\r\n");

            Assert.Equal("1.2 beta", settings.version);
            Assert.Equal("CPPM", settings.features);
            Assert.Equal(19u, settings.pairingCode);
            Assert.Equal(8704u, settings.freq[7]);
            Assert.Equal(1500u, settings.fs[15]);
        }

        [Fact]
        public void String2DevSettingsRepairsInvalidValues()
        {
            // Zero is invalid for these five fields and comes back as 1; for fs, 799 becomes 1000
            // while 800 stays.
            deviceSettingsStr settings = device.String2DevSettings(
                "{ParSetInt timeToFS 0}\r\n{ParSetInt devThrs 0}\r\n{ParSetInt sTelFrmR 0}\r\n{ParSetInt lTelFrmR 0}\r\n{ParSetInt wdTime 0}\r\n" +
                "{ParSetInt fs00 799}\r\n{ParSetInt fs01 800}\r\n");

            Assert.Equal(1u, settings.timeToFS);
            Assert.Equal(1u, settings.devThreshold);
            Assert.Equal(1u, settings.stdTelFrmRate);
            Assert.Equal(1u, settings.lowTelFrmRate);
            Assert.Equal(1u, settings.wdTime);
            Assert.Equal(1000u, settings.fs[0]);
            Assert.Equal(800u, settings.fs[1]);
        }

        [Fact]
        public void String2DevSettingsReadsPastBrokenEntries()
        {
            // "1x" and "-3" give 0, and wdTime with no value ends as 1, like 0 does. Empty
            // commands are skipped, and later entries such as f. and fr0 still parse, but the
            // unclosed fs15 entry leaves fs[15] at 1000.
            deviceSettingsStr settings = device.String2DevSettings(
                "{ParSetInt pCode 1x}\r\n{ParSetInt rssiChnl -3}\r\n{ParSetInt wdTime}\r\n{ParSetStr}\r\n{ParSetInt}\r\n{ParSetStr f. CPPM}\r\n{ParSetInt fr0 8690}\r\n{ParSetInt fs15");

            Assert.Equal(0u, settings.pairingCode);
            Assert.Equal(0u, settings.rssiChannel);
            Assert.Equal(1u, settings.wdTime);
            Assert.Equal("CPPM", settings.features);
            Assert.Equal(8690u, settings.freq[0]);
            Assert.Equal(1000u, settings.fs[15]);
        }

        [Fact]
        public void GetAllSettingsAsStringLeavesOutVersionAndFs()
        {
            deviceSettingsStr settings = device.String2DevSettings("{ParSetStr v. 1.2}\r\n{ParSetStr f. CPPM}\r\n");

            string all = device.GetAllSettingsAsString(settings, true, true);

            // Entries come out as v., then f., then pCode; unset numbers print as 0 and unset fs
            // entries as 1000.
            Assert.StartsWith("{ParSetStr v. 1.2}\r\n{ParSetStr f. CPPM}\r\n{ParSetInt pCode 0}\r\n", all);
            Assert.EndsWith("{ParSetInt fs15 1000}\r\n", all);
            // A false first flag drops everything before pCode; a false second flag drops the
            // block from fs00 to the end.
            Assert.Equal(all.Substring(all.IndexOf("{ParSetInt pCode")), device.GetAllSettingsAsString(settings, false, true));
            Assert.Equal(all.Substring(0, all.IndexOf("{ParSetInt fs00")), device.GetAllSettingsAsString(settings, true, false));
        }

        [Fact]
        public void SettingsTurnedIntoTextAndReadBackComeOutTheSame()
        {
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.txt"));

            // The file comes back unchanged only if all its values already pass the repairs.
            Assert.Equal(text, device.GetAllSettingsAsString(device.String2DevSettings(text), true, true));
        }
    }
}
