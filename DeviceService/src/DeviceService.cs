/*
 * Keeps a list of devices, hands them out by type and starts or stops them together, and reports
 * host facts: MAC address, IP address, TeamViewer ID, .NET runtime version and free memory. The
 * TeamViewer, runtime and memory queries run shell commands through ShellHelper.Bash only when
 * IsRunningLinux is true, and parse the text those commands print. Off Linux they return
 * NOT_AVAILABLE, while GetIPAddress uses DNS instead. Failures in the MAC, TeamViewer, runtime and
 * memory lookups are logged and turned into a fallback value rather than thrown.
 */
using DeviceService.Devices;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DeviceService
{
    public class DeviceService : iDeviceService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Filled only through AddDevice and kept in insertion order; duplicates are allowed, and
        /// StartAll and StopAll visit devices in that order.
        /// </summary>
        List<iDevice> devices;
        /// <summary>
        /// Shared fallback text that the lookups below return when no value is found.
        /// </summary>
        private const string NOT_AVAILABLE = "NOT AVAILABLE";

        public DeviceService()
        {
            devices = new List<iDevice>();
        }

        /// <summary>
        /// Shortcut for unit test creation
        /// </summary>
        /// <param name="device"></param>
        public void AddDevice(iDevice device)
        {
            devices.Add(device);
        }

        public T GetDevice<T>() where T : iDevice
        {
            // Takes the first device assignable to T in insertion order, so with two matching
            // devices the one added first wins; when none matches the result is the default (null
            // for reference types).
            T device = (T)devices.Where(x => x is T).FirstOrDefault();
            return device;
        }

        public void StartAll()
        {
            // List.ForEach lets an exception from one device's Start propagate, so the devices
            // after it are not started; StopAll behaves the same way.
            devices.ForEach(x => x.Start());
        }

        public void StopAll()
        {
            devices.ForEach(x => x.Stop());
        }

        public string GetMacAddress()
        {
            var ethernetAddress = NOT_AVAILABLE;
            try
            {
                // Only the first Ethernet interface in enumeration order is used; wireless and
                // other interface types are ignored, and any exception is logged so the method
                // returns NOT_AVAILABLE.
                NetworkInterface ni = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).FirstOrDefault();
                if (ni != null)
                {
                    var address = ni.GetPhysicalAddress();
                    if (address != null)
                    {
                        // PhysicalAddress.ToString gives the bytes as uppercase hex digits with no
                        // separators, twelve digits for a six-byte address.
                        ethernetAddress = address.ToString();
                    }
                    else
                    {
                        logger.Error("Ethernet Network Interface lacks physical address");
                    }
                }
                else
                {
                    logger.Error("No Ethernet Network Interfaces found");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "GetMacAddress - An unhandled exception has occurred while determining MAC");
            }
            return ethernetAddress;
        }

        public string GetIPAddress()
        {
            // With no network available the method answers NOT CONNECTED before any lookup;
            // exceptions in the lookups below reach the caller, since this method has no catch.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return "NOT CONNECTED";
            }
            else
            {
                if (IsRunningLinux())
                {
                    // grep keeps the nmcli lines that mention inet4, and the output is split on
                    // spaces only, so the second token is the first address with its prefix
                    // length, e.g. a.b.c.d/24.
                    string result = ShellHelper.Bash("sudo nmcli -p | grep inet4");
                    string[] results = result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (results != null && results.Length > 1)
                    {
                        // Cuts at the last '/' so a.b.c.d/24 becomes a.b.c.d; the token must
                        // contain '/', because Substring is given that index.
                        return results[1].Substring(0, results[1].LastIndexOf("/"));
                    }
                    return NOT_AVAILABLE;
                }
                else
                {
                    // Picks the last IPv4 address of the host, or NOT AVAILABLE when there is none.
                    var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.LastOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                    return ip?.ToString() ?? NOT_AVAILABLE;
                }
            }
        }

        public string GetTeamViewerId()
        {
            long idValue = 0;
            if (IsRunningLinux())
            {
                try
                {
                    // grep -o prints each run of digits on its own line; the first run longer than
                    // six digits is taken as the ID.
                    string result = ShellHelper.Bash("sudo teamviewer --info | grep -o \"[0-9]*\"");
                    string[] resultRows = result.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string resultRow in resultRows)
                    {
                        if (resultRow.Length > 6)
                        {
                            // A run too long for a long makes Convert.ToInt64 throw; the catch
                            // logs it and idValue stays 0, which leads to an empty string below.
                            idValue = Convert.ToInt64(resultRow);
                            Console.WriteLine("Found Teamviewer ID: " + resultRow.Trim());
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID");
                }

                // Ten or more digits use the extra leading placeholder, so 1234567890 becomes "1
                // 234 567 890"; shorter IDs are zero-padded to nine digits, so 12345678 becomes
                // "012 345 678". An ID of 0 on Linux gives an empty string, not NOT_AVAILABLE.
                if (idValue > 999999999)
                {
                    if (idValue != 0)
                    {
                        return idValue.ToString("# 000 000 000");
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    if (idValue != 0)
                    {
                        return idValue.ToString("000 000 000");
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            return NOT_AVAILABLE;
        }

        public string GetRuntimeVersion()
        {
            string version = NOT_AVAILABLE;
            if (IsRunningLinux())
            {
                try
                {
                    // Each listed runtime line starts with the name and then the version, and the
                    // split is on spaces only, so the second token is the version of the first
                    // runtime listed.
                    string result = ShellHelper.Bash("sudo dotnet --list-runtimes | grep Microsoft.NETCore.App");
                    string[] results = result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (results != null && results.Length > 1)
                    {
                        version = results[1];
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetRuntimeVersion - An unhandled exception has occurred while attempting to get .NETCore runtime version");
                }
            }
            return version;
        }

        public string GetFreeMemory(bool valueOnly = false)
        {
            string freeMemory = NOT_AVAILABLE;
            if (IsRunningLinux())
            {
                try
                {
                    // awk prints the fourth column of the Mem row of free -m, the free memory in
                    // mebibytes; the <( ) process substitution needs bash, which ShellHelper uses.
                    string result = ShellHelper.Bash("awk '/^Mem/ {print $4}' <(free -m)");
                    // The text is trimmed of the trailing newline; valueOnly leaves out the " MB"
                    // suffix for callers that need only the number.
                    freeMemory = valueOnly ? result.Trim() : result.Trim() + " MB";
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetFreeMemory - An unhandled exception has occurred while attempting to get system free memory");
                }
            }
            return freeMemory;
        }

        /// <summary>
        /// Helper method to determine if the underlying OS is Linux
        /// </summary>
        /// <returns>true if running on Linux, false otherwise</returns>
        public bool IsRunningLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
    }

    /// <summary>
    /// Runs one command line through /bin/bash -c and returns everything it wrote to standard
    /// output.
    /// </summary>
    public static class ShellHelper
    {
        public static string Bash(this string cmd)
        {
            // Double quotes are escaped so the whole command fits inside the quoted -c argument;
            // grep -o "[0-9]*" becomes grep -o \"[0-9]*\".
            var escapedArgs = cmd.Replace("\"", "\\\"");

            using var process = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            process.Start();
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the child; standard error is not captured and the exit code is not checked, so
            // a failed command gives whatever it printed, possibly nothing.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return result;
        }
    }
}
