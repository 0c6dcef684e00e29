// Example: no argument lists the ports; PORT reads and prints the device's settings;
// PORT FILE first sends the settings text in FILE to the device.
using PriroVan;

var device = new ClassDeviceAccess();
if (args.Length == 0)
{
    foreach (string portName in device.EnumComPorts())
    {
        Console.WriteLine(portName);
    }
    return 0;
}
if (!device.Connect(args[0]))
{
    Console.Error.WriteLine("Cannot connect to " + args[0]);
    return 1;
}
if (args.Length > 1)
{
    deviceSettingsStr fromFile = device.String2DevSettings(File.ReadAllText(args[1]));
    // With false the version and features lines are left out, so only the ParSetInt settings from
    // FILE reach the device.
    device.SendCommand(device.GetAllSettingsAsString(fromFile, false, true));
}
// Read after any send, so the printout shows what the device now holds.
Console.Write(device.GetAllSettingsAsString(device.ReadSettingsFromDevice(), true, true));
device.Disconnect();
return 0;
