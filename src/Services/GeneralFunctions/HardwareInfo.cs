/*
 * Builds a string that identifies this machine for the licence server: a hash of the machine
 * name, the processor count and the operating system, the same on every run and safe in a URL.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public class HardwareInfo
{
    public string GetHardwareString()
    {
        var machine = $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSDescription}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)));
    }
}
