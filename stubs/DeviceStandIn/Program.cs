// Stand-in for the PriroVan device, written from what ClassDeviceAccess sends and reads and from nothing else.
// It plays the device on a pseudo-terminal: it prints the port name to give Connect, then stores the values of
// {ParSetInt NAME VALUE} and {ParSetStr NAME VALUE} and answers {ParGetAll} with them, until it is ended.
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

var settings = new OrderedDictionary<string, string>();
StringBuilder command = null;

if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
{
    Console.Error.WriteLine("openpty failed: " + Marshal.GetLastPInvokeErrorMessage());
    return 1;
}
// The slave end stays open here too, so that the master end can be read while no caller is connected.
Console.WriteLine(Marshal.PtrToStringAnsi(ttyname(slave)));
using var port = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0);
if (args.Length > 0)
{
    Take(File.ReadAllText(args[0]));
}
byte[] buffer = new byte[4096];
int count;
while ((count = port.Read(buffer, 0, buffer.Length)) > 0)
{
    Take(Encoding.ASCII.GetString(buffer, 0, count));
}
return 0;

// Commands run from '{' to '}'; what stands between them (spaces, line ends) is skipped.
void Take(string text)
{
    foreach (char c in text)
    {
        if (c == '{')
        {
            command = new StringBuilder();
        }
        else if (c == '}' && command != null)
        {
            Run(command.ToString());
            command = null;
        }
        else
        {
            command?.Append(c);
        }
    }
}

void Run(string cmd)
{
    string[] parts = cmd.Split(' ', 3);
    if ((parts[0] == "ParSetInt" || parts[0] == "ParSetStr") && parts.Length == 3)
    {
        settings[parts[1]] = "{" + cmd + "}\r\n";
    }
    else if (cmd == "ParGetAll")
    {
        port.Write(Encoding.ASCII.GetBytes(string.Concat(settings.Values)));
    }
}

[DllImport("libc", SetLastError = true)]
static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

[DllImport("libc")]
static extern IntPtr ttyname(int fd);
