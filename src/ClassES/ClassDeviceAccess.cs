/*
 * Talks to a device over a serial port using brace-wrapped text commands, and converts between the
 * device's settings text and a deviceSettingsStr value. Connect creates and opens comPort, so it
 * has to run before SendCommand, ReadSettingsFromDevice or Disconnect use that field.
 * ReadSettingsFromDevice sends "{ParGetAll}" and passes the collected reply to String2DevSettings.
 * String2DevSettings splits the reply on '}' and looks up each named entry through
 * GetStringFromSettings or GetUintFromSettings. GetAllSettingsAsString goes the other way and
 * writes one "{ParSetInt name value}" or "{ParSetStr name value}" line per field, using the same
 * names the parser reads.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace PriroVan
{
    public class ClassDeviceAccess
    {
        /// <summary>
        /// Set by Connect before the port is opened, so it keeps the name even if Open then fails;
        /// Disconnect resets it to null.
        /// </summary>
        private string usedPortName;
        /// <summary>
        /// Replaced by a new SerialPort on every Connect call that gets a non-empty name; it stays
        /// null until then.
        /// </summary>
        private SerialPort comPort;
        /// <summary>
        /// Becomes Connected only after Open succeeds, and NotConnected in Disconnect; a failed
        /// Connect leaves it as it was.
        /// </summary>
        public DevConnectionState conState;

        /// <summary>
        /// Sends command to device and optionally returns the answer.
        /// </summary>
        /// <param name="cmd">Predefined command.</param>
        /// <param name="flush">Flush device.</param>
        /// <returns>answer.</returns>
        public string SendCommand(string cmd, bool flush = true)
        {
            string answer = "";
            // When the port is closed nothing is written and "" is returned, which
            // ReadSettingsFromDevice treats as no answer.
            if (comPort.IsOpen == true)
            {
                try
                {
                    int count = 500;
                    // A write that cannot finish within 10 s throws TimeoutException; the catch
                    // below swallows it, so the method returns whatever was gathered by then.
                    comPort.ReadTimeout = 2000;
                    comPort.WriteTimeout = 10000;
                    comPort.Write(cmd);
                    // With flush false only the command is written and the method returns ""
                    // without reading any reply.
                    if (flush == true)
                    {
                        // Writes 32 spaces, one every 10 ms, so about 320 ms of padding follows
                        // the command.
                        for (int cntr = 0; cntr < 32; cntr++)
                        {
                            comPort.Write(" ");
                            Thread.Sleep(10);
                        }
                        // Drops any bytes still queued for sending, then waits 1.5 s so the
                        // device's reply can build up in the input buffer.
                        comPort.DiscardOutBuffer();
                        Thread.Sleep(1500);
                        // Polls 30 times at 10 ms intervals, about 300 ms in all, and appends
                        // whatever has arrived; bytes arriving after this window stay in the input
                        // buffer and show up in the next call's answer.
                        count = 30;
                        while (count-- > 0)
                        {
                            if (comPort.BytesToRead > 0)
                            {
                                answer += comPort.ReadExisting();
                            }
                            Thread.Sleep(10);
                        }
                    }
                }
                catch (TimeoutException)
                { }
            }
            return answer;
        }

        /// <summary>
        /// Parses the reply into fields. For example "{ParSetInt pCode 19}\r\n{ParSetInt fr0
        /// 5}\r\n" becomes the elements "{ParSetInt pCode 19", "{ParSetInt fr0 5" and "", each one
        /// lacking its closing brace.
        /// </summary>
        public deviceSettingsStr String2DevSettings(string settingsString)
        {
            deviceSettingsStr outSettings = new deviceSettingsStr();
            // Only CR LF pairs are removed. An element that is preceded by any other character
            // does not start with "{" and is ignored by both lookup helpers.
            string[] lstOfSettings = settingsString.Replace("\r\n", "").Split('}');
            // A name missing from the reply yields "" for string fields and 0 for numeric ones;
            // the checks after the lookups raise some of those zeros.
            outSettings.version = GetStringFromSettings(lstOfSettings, "v.");
            outSettings.features = GetStringFromSettings(lstOfSettings, "f.");
            outSettings.pairingCode = GetUintFromSettings(lstOfSettings, "pCode");
            outSettings.noOfCPPMChannels = GetUintFromSettings(lstOfSettings, "noOfCPPMChnls");
            outSettings.powerSelChannel = GetUintFromSettings(lstOfSettings, "pwrSelChnl");
            outSettings.rssiChannel = GetUintFromSettings(lstOfSettings, "rssiChnl");
            outSettings.txMinPower = GetUintFromSettings(lstOfSettings, "txMinPwr");
            outSettings.txMidPower = GetUintFromSettings(lstOfSettings, "txMidPwr");
            outSettings.txMaxPower = GetUintFromSettings(lstOfSettings, "txMaxPwr");
            outSettings.serialPortSpeed = GetUintFromSettings(lstOfSettings, "serPortSpd");
            outSettings.serialMode = GetUintFromSettings(lstOfSettings, "serMode");
            // GetAllSettingsAsString reads indexes 0–7 of freq and 0–15 of fs, which matches the
            // sizes allocated here.
            outSettings.freq = new uint[8];
            outSettings.freq[0] = GetUintFromSettings(lstOfSettings, "fr0");
            outSettings.freq[1] = GetUintFromSettings(lstOfSettings, "fr1");
            outSettings.freq[2] = GetUintFromSettings(lstOfSettings, "fr2");
            outSettings.freq[3] = GetUintFromSettings(lstOfSettings, "fr3");
            outSettings.freq[4] = GetUintFromSettings(lstOfSettings, "fr4");
            outSettings.freq[5] = GetUintFromSettings(lstOfSettings, "fr5");
            outSettings.freq[6] = GetUintFromSettings(lstOfSettings, "fr6");
            outSettings.freq[7] = GetUintFromSettings(lstOfSettings, "fr7");
            outSettings.timeToFS = GetUintFromSettings(lstOfSettings, "timeToFS");
            outSettings.protocol = GetUintFromSettings(lstOfSettings, "proto");
            outSettings.devThreshold = GetUintFromSettings(lstOfSettings, "devThrs");
            outSettings.stdTelFrmRate = GetUintFromSettings(lstOfSettings, "sTelFrmR");
            outSettings.lowTelFrmRate = GetUintFromSettings(lstOfSettings, "lTelFrmR");
            outSettings.rssiType = GetUintFromSettings(lstOfSettings, "rssiT");
            outSettings.lbeep = GetUintFromSettings(lstOfSettings, "lbeep");
            outSettings.racem = GetUintFromSettings(lstOfSettings, "racem");
            outSettings.wdTime = GetUintFromSettings(lstOfSettings, "wdTime");
            outSettings.fsDontT = GetUintFromSettings(lstOfSettings, "fsDontT");
            outSettings.m0PWMChn = GetUintFromSettings(lstOfSettings, "m0PWMChn");
            outSettings.m1PWMChn = GetUintFromSettings(lstOfSettings, "m1PWMChn");
            outSettings.silentMode = GetUintFromSettings(lstOfSettings, "silent");
            outSettings.beaFreq = GetUintFromSettings(lstOfSettings, "beaFreq");
            outSettings.fs = new uint[16];
            outSettings.fs[0] = GetUintFromSettings(lstOfSettings, "fs00");
            outSettings.fs[1] = GetUintFromSettings(lstOfSettings, "fs01");
            outSettings.fs[2] = GetUintFromSettings(lstOfSettings, "fs02");
            outSettings.fs[3] = GetUintFromSettings(lstOfSettings, "fs03");
            outSettings.fs[4] = GetUintFromSettings(lstOfSettings, "fs04");
            outSettings.fs[5] = GetUintFromSettings(lstOfSettings, "fs05");
            outSettings.fs[6] = GetUintFromSettings(lstOfSettings, "fs06");
            outSettings.fs[7] = GetUintFromSettings(lstOfSettings, "fs07");
            outSettings.fs[8] = GetUintFromSettings(lstOfSettings, "fs08");
            outSettings.fs[9] = GetUintFromSettings(lstOfSettings, "fs09");
            outSettings.fs[10] = GetUintFromSettings(lstOfSettings, "fs10");
            outSettings.fs[11] = GetUintFromSettings(lstOfSettings, "fs11");
            outSettings.fs[12] = GetUintFromSettings(lstOfSettings, "fs12");
            outSettings.fs[13] = GetUintFromSettings(lstOfSettings, "fs13");
            outSettings.fs[14] = GetUintFromSettings(lstOfSettings, "fs14");
            outSettings.fs[15] = GetUintFromSettings(lstOfSettings, "fs15");

            // A zero, including one that comes from a missing entry, is raised to 1 here and for
            // the three fields checked below.
            if (outSettings.timeToFS == 0)
            {
                outSettings.timeToFS = 1;
            }
            // Example: fs05 absent or 750 becomes 1000, while 800 and above are kept unchanged.
            for (int cntr = 0; cntr < 16; cntr++)
            {
                if (outSettings.fs[cntr] < 800)
                {
                    outSettings.fs[cntr] = 1000; // if FS is invalid, replace it by safe value
                }
            }
            if (outSettings.devThreshold == 0)
            {
                outSettings.devThreshold = 1; // minimal value for devThreshold
            }
            if (outSettings.stdTelFrmRate == 0)
            {
                outSettings.stdTelFrmRate = 1; // minimal value for stdTelFrmRate
            }
            if (outSettings.lowTelFrmRate == 0)
            {
                outSettings.lowTelFrmRate = 1; // minimal value for lowTelFrmRate
            }
            if (outSettings.wdTime == 0)
            {
                outSettings.wdTime = 1; // minimal value for wdTime
            }
            return outSettings;
        }

        /// <summary>
        /// Sends command to read settings from device and get the answer.
        /// </summary>
        /// <returns>answer.</returns>
        public deviceSettingsStr ReadSettingsFromDevice()
        {
            // If the port is closed or the reply is empty, this value is returned as constructed,
            // without the lower limits that String2DevSettings applies.
            deviceSettingsStr outSettings = new deviceSettingsStr();
            if (comPort.IsOpen == true)
            {
                // Uses the default flush true; without it SendCommand would not read any reply.
                string answer = SendCommand("{ParGetAll}");
                if (answer != "")
                {
                    outSettings = String2DevSettings(answer);
                }
            }
            return outSettings;
        }

        /// <summary>
        /// Builds text that String2DevSettings can parse back into the same fields. Each uint is
        /// cast to int, so a value above int.MaxValue is written as a negative number, which
        /// UInt32.TryParse then rejects, and it reads back as 0.
        /// </summary>
        public string GetAllSettingsAsString(deviceSettingsStr settings, bool incVersion, bool incFs)
        {
            string outSettings = "";
            // CR LF is the line ending that String2DevSettings strips before it splits on '}'.
            string eolChar = "\r\n";
            // Version and features are written as ParSetStr entries, which are the only kind
            // GetStringFromSettings reads.
            if (incVersion == true)
            {
                outSettings += BuildSingleSettingStrStr("v.", settings.version, eolChar);
                outSettings += BuildSingleSettingStrStr("f.", settings.features, eolChar);
            }
            outSettings += BuildSingleSettingStrInt("pCode", (int)settings.pairingCode, eolChar);
            outSettings += BuildSingleSettingStrInt("noOfCPPMChnls", (int)settings.noOfCPPMChannels, eolChar);
            outSettings += BuildSingleSettingStrInt("pwrSelChnl", (int)settings.powerSelChannel, eolChar);
            outSettings += BuildSingleSettingStrInt("rssiChnl", (int)settings.rssiChannel, eolChar);
            outSettings += BuildSingleSettingStrInt("txMinPwr", (int)settings.txMinPower, eolChar);
            outSettings += BuildSingleSettingStrInt("txMidPwr", (int)settings.txMidPower, eolChar);
            outSettings += BuildSingleSettingStrInt("txMaxPwr", (int)settings.txMaxPower, eolChar);
            outSettings += BuildSingleSettingStrInt("serPortSpd", (int)settings.serialPortSpeed, eolChar);
            outSettings += BuildSingleSettingStrInt("serMode", (int)settings.serialMode, eolChar);
            outSettings += BuildSingleSettingStrInt("fr0", (int)settings.freq[0], eolChar);
            outSettings += BuildSingleSettingStrInt("fr1", (int)settings.freq[1], eolChar);
            outSettings += BuildSingleSettingStrInt("fr2", (int)settings.freq[2], eolChar);
            outSettings += BuildSingleSettingStrInt("fr3", (int)settings.freq[3], eolChar);
            outSettings += BuildSingleSettingStrInt("fr4", (int)settings.freq[4], eolChar);
            outSettings += BuildSingleSettingStrInt("fr5", (int)settings.freq[5], eolChar);
            outSettings += BuildSingleSettingStrInt("fr6", (int)settings.freq[6], eolChar);
            outSettings += BuildSingleSettingStrInt("fr7", (int)settings.freq[7], eolChar);
            outSettings += BuildSingleSettingStrInt("timeToFS", (int)settings.timeToFS, eolChar);
            outSettings += BuildSingleSettingStrInt("proto", (int)settings.protocol, eolChar);
            outSettings += BuildSingleSettingStrInt("devThrs", (int)settings.devThreshold, eolChar);
            outSettings += BuildSingleSettingStrInt("sTelFrmR", (int)settings.stdTelFrmRate, eolChar);
            outSettings += BuildSingleSettingStrInt("lTelFrmR", (int)settings.lowTelFrmRate, eolChar);
            outSettings += BuildSingleSettingStrInt("rssiT", (int)settings.rssiType, eolChar);
            outSettings += BuildSingleSettingStrInt("lbeep", (int)settings.lbeep, eolChar);
            outSettings += BuildSingleSettingStrInt("racem", (int)settings.racem, eolChar);
            outSettings += BuildSingleSettingStrInt("wdTime", (int)settings.wdTime, eolChar);
            outSettings += BuildSingleSettingStrInt("fsDontT", (int)settings.fsDontT, eolChar);
            outSettings += BuildSingleSettingStrInt("m0PWMChn", (int)settings.m0PWMChn, eolChar);
            outSettings += BuildSingleSettingStrInt("m1PWMChn", (int)settings.m1PWMChn, eolChar);
            outSettings += BuildSingleSettingStrInt("silent", (int)settings.silentMode, eolChar);
            outSettings += BuildSingleSettingStrInt("beaFreq", (int)settings.beaFreq, eolChar);
            // With incFs false none of the sixteen fs entries are written, so a parser reading
            // this text gets 1000 for each of them after its lower-limit check.
            if (incFs == true)
            {
                outSettings += BuildSingleSettingStrInt("fs00", (int)settings.fs[0], eolChar);
                outSettings += BuildSingleSettingStrInt("fs01", (int)settings.fs[1], eolChar);
                outSettings += BuildSingleSettingStrInt("fs02", (int)settings.fs[2], eolChar);
                outSettings += BuildSingleSettingStrInt("fs03", (int)settings.fs[3], eolChar);
                outSettings += BuildSingleSettingStrInt("fs04", (int)settings.fs[4], eolChar);
                outSettings += BuildSingleSettingStrInt("fs05", (int)settings.fs[5], eolChar);
                outSettings += BuildSingleSettingStrInt("fs06", (int)settings.fs[6], eolChar);
                outSettings += BuildSingleSettingStrInt("fs07", (int)settings.fs[7], eolChar);
                outSettings += BuildSingleSettingStrInt("fs08", (int)settings.fs[8], eolChar);
                outSettings += BuildSingleSettingStrInt("fs09", (int)settings.fs[9], eolChar);
                outSettings += BuildSingleSettingStrInt("fs10", (int)settings.fs[10], eolChar);
                outSettings += BuildSingleSettingStrInt("fs11", (int)settings.fs[11], eolChar);
                outSettings += BuildSingleSettingStrInt("fs12", (int)settings.fs[12], eolChar);
                outSettings += BuildSingleSettingStrInt("fs13", (int)settings.fs[13], eolChar);
                outSettings += BuildSingleSettingStrInt("fs14", (int)settings.fs[14], eolChar);
                outSettings += BuildSingleSettingStrInt("fs15", (int)settings.fs[15], eolChar);
            }
            return outSettings;
        }

        /// <summary>
        /// Example: ("f.", "a b", "\r\n") gives "{ParSetStr f. a b}\r\n"; GetStringFromSettings
        /// joins the space-separated value back together, but a value containing "}" would be cut
        /// off at that character when parsed.
        /// </summary>
        private string BuildSingleSettingStrStr(string varName, string varValue, string endOfLine)
        {
            return "{ParSetStr " + varName + " " + varValue + "}" + endOfLine;
        }

        /// <summary>
        /// Example: ("pCode", 19, "\r\n") gives "{ParSetInt pCode 19}\r\n", which matches the form
        /// GetUintFromSettings splits on spaces.
        /// </summary>
        private string BuildSingleSettingStrInt(string varName, int varValue, string endOfLine)
        {
            return "{ParSetInt " + varName + " " + varValue.ToString() + "}" + endOfLine;
        }

        /// <summary>
        /// Splits each "{ParSetStr" element on single spaces, compares the second token with
        /// varName and joins all later tokens with single spaces. When the same name appears more
        /// than once, the last entry wins, because outStr is reset on each match; a name that is
        /// never found gives "".
        /// </summary>
        private string GetStringFromSettings(string[] setTab, string varName)
        {
            string outStr = "";
            string[] setPart;
            foreach (string setEl in setTab)
            {
                if (setEl.StartsWith("{ParSetStr"))
                {
                    setPart = setEl.Split(' ');
                    if (setPart.ElementAtOrDefault(1) == varName)
                    {
                        outStr = "";
                        for (int cntr = 2; cntr < setPart.Count(); cntr++)
                        {
                            if (outStr == "")
                            {
                                outStr = setPart[cntr];
                            }
                            else
                            {
                                outStr += " " + setPart[cntr];
                            }
                        }
                    }
                }
            }
            return outStr;
        }

        /// <summary>
        /// Example: "{ParSetInt pCode 19" splits into "{ParSetInt", "pCode" and "19", which gives
        /// 19. Every element is scanned, so the last matching entry decides the result.
        /// </summary>
        private uint GetUintFromSettings(string[] setTab, string varName)
        {
            string[] setPart;
            uint outUint = 0;
            foreach (string setEl in setTab) //ParSetInt pCode 19
            {
                if (setEl.StartsWith("{ParSetInt"))
                {
                    setPart = setEl.Split(' ');
                    if (setPart.ElementAtOrDefault(1) == varName)
                    {
                        // The TryParse result is ignored. A missing value token (null), a negative
                        // number or text sets outUint to 0, and that also overwrites a good value
                        // from an earlier entry with the same name.
                        UInt32.TryParse(setPart.ElementAtOrDefault(2), out outUint);
                    }
                }
            }
            return outUint;
        }

        /// <summary>
        /// Returns the port names the operating system reports; one of them is what Connect
        /// expects.
        /// </summary>
        public string[] EnumComPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// A null or empty name returns false without touching any field. Otherwise the port is
        /// opened at a fixed 57600 baud, 8 data bits, no parity and one stop bit, and any exception
        /// (for example a busy or missing port) returns false after comPort and usedPortName have
        /// already been replaced.
        /// </summary>
        public Boolean Connect(string portName)
        {
            try
            {
                if ((portName != null) && (portName != ""))
                {
                    usedPortName = portName;
                    comPort = new SerialPort();
                    comPort.PortName = portName;
                    comPort.BaudRate = 57600;
                    comPort.DataBits = 8;
                    comPort.Parity = Parity.None;
                    comPort.StopBits = StopBits.One;
                    comPort.Open();
                    conState = DevConnectionState.Connected;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the port that Connect created and always reports true.
        /// </summary>
        public bool Disconnect()
        {
            usedPortName = null;
            comPort.Close();
            conState = DevConnectionState.NotConnected;
            return true;
        }
    }
}
