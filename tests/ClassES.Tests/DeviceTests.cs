/*
 * Tests ClassDeviceAccess over a pseudo-terminal against the DeviceStandIn.dll process. Each
 * test's constructor starts that process with settings.txt and takes the port name from its first
 * output line, and Dispose kills it. The tests check the connection state, that the settings read
 * back equal the file, that a sent change reads back, and that bad port names fail.
 */
using System.Diagnostics;
using System.IO.Ports;
using PriroVan;
using Xunit;

namespace ClassES.Tests
{
    // Runs the device jobs against stubs/DeviceStandIn, started with its settings.txt for each test.
    public sealed class DeviceTests : IDisposable
    {
        private readonly Process standIn;
        private readonly string port;
        private readonly string settingsText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.txt"));
        private readonly ClassDeviceAccess device = new ClassDeviceAccess();

        public DeviceTests()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceStandIn.dll"));
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "settings.txt"));
            standIn = Process.Start(start);
            // The child prints the pty name once the pty exists, so the test can open it straight
            // away.
            port = standIn.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // The child has no command that ends it, so it is killed and then waited for.
            standIn.Kill();
            standIn.WaitForExit();
        }

        [Fact]
        public void ConnectReadSettingsAndDisconnect()
        {
            Assert.True(device.Connect(port));
            Assert.Equal(DevConnectionState.Connected, device.conState);

            // With both flags set, the text must equal settings.txt exactly, so the file must
            // follow the format and order that GetAllSettingsAsString writes.
            Assert.Equal(settingsText, device.GetAllSettingsAsString(device.ReadSettingsFromDevice(), true, true));

            device.Disconnect();
            Assert.Equal(DevConnectionState.NotConnected, device.conState);
        }

        [Fact]
        public void SentSettingsAreReadBack()
        {
            Assert.True(device.Connect(port));
            deviceSettingsStr settings = device.ReadSettingsFromDevice();
            settings.pairingCode = 42;
            // 900 is not below 800, so the fs repair in String2DevSettings cannot change it.
            settings.fs[3] = 900;

            // With false, the version and features entries are not sent, so the device keeps the
            // old version, which the read-back check below relies on.
            device.SendCommand(device.GetAllSettingsAsString(settings, false, true));
            deviceSettingsStr readBack = device.ReadSettingsFromDevice();
            device.Disconnect();

            Assert.Equal(42u, readBack.pairingCode);
            Assert.Equal(900u, readBack.fs[3]);
            Assert.Equal(settings.version, readBack.version);
        }

        [Fact]
        public void ConnectToNoPortGivesFalseAndPortsAreListed()
        {
            // An empty name and a name that no pty has must both fail and leave the state
            // NotConnected.
            Assert.False(device.Connect(""));
            Assert.False(device.Connect(port + "-missing"));
            Assert.Equal(DevConnectionState.NotConnected, device.conState);
            // Assert.Equal compares the sequences in order, so the lists must match element for
            // element.
            Assert.Equal(SerialPort.GetPortNames(), device.EnumComPorts());
        }
    }
}
