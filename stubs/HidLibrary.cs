// Stand-in for HidLibrary, which talks to HID devices through Windows' HID API and is not served
// here. It stands in for the display: when the variable N90_HID_DEVICE names a file, one device is
// there, and each report written is appended to that file as one line of hex. Only the members the
// service calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            var path = Environment.GetEnvironmentVariable("N90_HID_DEVICE");
            if (string.IsNullOrEmpty(path))
            {
                return Array.Empty<HidDevice>();
            }
            return new[] { new HidDevice(path) };
        }
    }

    public class HidDevice
    {
        private readonly string path;

        public HidDevice(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The device stays connected while the variable still names its file.
        /// </summary>
        public bool IsConnected => Environment.GetEnvironmentVariable("N90_HID_DEVICE") == path;

        public bool IsOpen { get; private set; }

        public void OpenDevice()
        {
            IsOpen = IsConnected;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        public bool Write(byte[] data)
        {
            if (!IsConnected)
            {
                return false;
            }
            File.AppendAllText(path, BitConverter.ToString(data) + "\n");
            return true;
        }
    }
}
