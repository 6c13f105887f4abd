using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace vdstester
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: vdstester <device name>");
                Environment.ExitCode = 1;
                return;
            }
            Console.WriteLine("resolving " + args[0]);
            DevicePathResolver.Resolve(args[0], out _);
        }
    }

    internal class DevicePathResolver
    {
        private static ConcurrentDictionary<string, string> deviceMappings = new ConcurrentDictionary<string, string>();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        private static void Initialize()
        {
            Console.WriteLine("Initializing");
            var current = new HashSet<string>();
            // DriveInfo names look like "C:\"; the backslash is removed so the value passed to
            // QueryDosDevice and stored in the cache is "C:".
            foreach (string driveLetter in DriveInfo.GetDrives().Select(drive => drive.Name.Replace("\\", "")))
            {
                Console.WriteLine("got drive " + driveLetter);

                StringBuilder lpTargetPath = new StringBuilder(1024);
                QueryDosDevice(driveLetter, lpTargetPath, lpTargetPath.Capacity);

                Console.WriteLine($"resolved drive name {lpTargetPath}");
                // Each piece of the returned target text becomes its own cache key pointing at
                // the same drive letter.
                foreach (var path in lpTargetPath.ToString().Split(';'))
                {
                    // If two drives report the same target, the drive enumerated later
                    // replaces the earlier mapping.
                    deviceMappings.AddOrUpdate(path, driveLetter, (key, oldValue) => driveLetter);
                    current.Add(path);
                    Console.WriteLine("adding drive name " + path);
                }
            }
            // Names that no drive reports any more are dropped, so they don't resolve to a
            // drive letter that now belongs to another volume.
            foreach (var stale in deviceMappings.Keys.Except(current))
            {
                deviceMappings.TryRemove(stale, out _);
            }
        }

        /// <summary>
        /// This function takes the device name portion of the requested path
        /// (e.g. \Device\HarddiskVolume3) and attempts to find a corresponding
        /// driveletter (e.g. C:). It also keeps a list of known drive letter
        /// mappings to cut down on hitting the OS. If the device path is not
        /// present in the meta-data the OS will be queried.
        /// </summary>
        /// <param name="deviceName">name of device, e.g. \Device\HarddiskVolume3</param>
        /// <param name="driveLetter">driveletter with trailing colon, e.g. C:</param>
        public static bool Resolve(string deviceName, out string driveLetter)
        {
            // The cache is filled the first time any lookup runs.
            if (deviceMappings.IsEmpty)
            {
                Initialize();
            }

            //if it is already in the cache
            if (deviceMappings.TryGetValue(deviceName, out driveLetter))
            {
                return true;
            }
            else //If we haven't seen it then refresh
            {
                // The $ anchor means only a bare device name qualifies. Something like
                // \Device\HarddiskVolume3\dir does not trigger a refresh.
                var regexp = "\\\\Device\\\\HarddiskVolume[0-9]*$";
                var match = Regex.Match(deviceName, regexp, RegexOptions.IgnoreCase);

                //We only want to initiate a refresh if the device name is a
                //valid name with which windows kernel might refer to a drive
                if (match.Success)
                {
                    //Try again now that we've refreshed
                    Initialize();
                    // A second miss after the refresh means no current drive maps to this name.
                    if (deviceMappings.TryGetValue(deviceName, out driveLetter))
                    {
                        return true;
                    }
                }

                //Could not resolve
                return false;
            }
        }

        /// <summary>
        /// This function attempts to translate a raw path obtained from the
        /// Windows kernel into a "regular" path, e.g. \Device\HarddiskVolume7\
        /// gets changed to C:\ and the "Device\Mup" part of a \Device\Mup\ path
        /// is removed. Device uncs take precedence.
        /// </summary>
        public static string FixPath(string rawPath)
        {
            if (rawPath == null || rawPath == string.Empty)
            {
                return string.Empty;
            }
            if(rawPath.StartsWith(@"\Device\Mup\", StringComparison.OrdinalIgnoreCase))
            {
                // Example: \Device\Mup\srv\share becomes \\srv\share, which is UNC form. This
                // check runs before the volume check, so Mup paths never reach Resolve.
                return rawPath.Replace(@"Device\Mup", string.Empty);
            }

            // There is no anchor here, so the device name can be followed by the rest of a
            // path.
            var match = Regex.Match(rawPath, "\\\\Device\\\\HarddiskVolume[0-9]*", RegexOptions.IgnoreCase);
            if (match.Success && Resolve(match.Value, out string driveLetter))
            {
                var beg = rawPath.IndexOf(match.Value);
                // Any text before the device name is dropped from the result.
                rawPath = rawPath.Substring(beg);
                // Example: \Device\HarddiskVolume3\a.txt becomes C:\a.txt when volume 3 maps
                // to C:.
                return rawPath.Replace(match.Value, driveLetter);
            }
            // The path is returned unchanged when no rule applies or the volume has no drive
            // letter.
            Console.WriteLine("Could not fix path: " + rawPath);
            return rawPath;
        }
    }
}
