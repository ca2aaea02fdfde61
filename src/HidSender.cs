/*
 * Keeps one HID device handle, found by vendor and product ID, and pushes hardware readings and
 * custom text to it as small byte packets. The constructor opens the device at once. SendData and
 * SendCustomStr build one packet per shown field or text chunk and pass every packet to
 * SendByteData, which writes it, pauses after a successful write and tries to reopen the device
 * when the handle is missing or disconnected. Each packet starts with four header bytes (a zero, a
 * chunk index, the field's type code and the payload length), followed by the payload. The device
 * field is the only mutable state; OpenDevice replaces it, CloseDevice clears it, and nothing here
 * locks it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using HidLibrary;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service;

public class HidSender
{
    /// <summary>
    /// Kept, together with pid, so that OpenDevice can enumerate again later, when SendByteData
    /// reopens a lost device.
    /// </summary>
    private readonly int vid;
    private readonly int pid;

    /// <summary>
    /// Null until a matching device is found, and null again after CloseDevice or after an
    /// enumeration that finds nothing.
    /// </summary>
    private HidDevice? device;

    /// <summary>
    /// True only when a handle exists and the library reports it connected; it does not check that
    /// the handle was opened.
    /// </summary>
    public bool IsDeviceConnected => device != null && device.IsConnected;

    /// <summary>
    ///     构造函数
    /// </summary>
    /// <param name="vid"></param>
    /// <param name="pid"></param>
    public HidSender(int vid, int pid)
    {
        this.vid = vid;
        this.pid = pid;
        // A failed open is not an error here: it returns false silently, the object is still
        // built, and later sends retry the open.
        OpenDevice();
    }

    /// <summary>
    ///     打开设备
    /// </summary>
    /// <returns></returns>
    public bool OpenDevice()
    {
        try
        {
            // 枚举设备
            var devices = HidDevices.Enumerate(vid, pid);
            // The old handle is closed before being replaced, even when enumeration finds nothing,
            // in which case device ends up null.
            device?.CloseDevice();
            // When several devices share the same VID and PID, only the first one enumerated is
            // used.
            device = devices.FirstOrDefault();
            // 检查是否找到设备
            if (device != null && device.IsConnected)
            {
                device.OpenDevice();
                // X4 logs the IDs as four-digit hexadecimal, for example 255 as "00FF".
                LoggerExtensions.LogHidCommunication("OpenDevice", $"VID:{vid:X4} PID:{pid:X4}", true);
                return true;
            }

            // A device that is found but not connected stays assigned without being opened, so
            // IsDeviceConnected reports false.
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as false; device may still hold the newly
            // enumerated handle.
            ex.LogExceptionWithCaller("Failed to open HID device");
            return false;
        }
    }

    /// <summary>
    ///     关闭设备
    /// </summary>
    public void CloseDevice()
    {
        try
        {
            // 检查设备是否存在并且已连接
            if (device != null && device.IsOpen)
            {
                // Acts only when the handle is open, so a handle that was found but never opened
                // stays in device.
                device.CloseDevice();
                // Clearing the field makes the next SendByteData call go through OpenDevice.
                device = null;
                LoggerExtensions.LogHidCommunication("CloseDevice", $"VID:{vid:X4} PID:{pid:X4}", true);
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Failed to close HID device");
        }
    }

    /// <summary>
    ///     发送数据
    /// </summary>
    /// <param name="data"></param>
    public void SendData(HardwareData data, byte temperatureUnitCode)
    {
        // Each block below is independent and sends its packets in this fixed order. A parse
        // failure or a null value on a shown field throws out of the method and skips every later
        // field.
        if (data.Date.show)
        {
            // Expects three dash-separated integers; fewer parts throw IndexOutOfRangeException
            // and non-numeric parts throw FormatException.
            var dateParts = data.Date.value.Split('-');
            var year = int.Parse(dateParts[0]);
            var month = int.Parse(dateParts[1]);
            var day = int.Parse(dateParts[2]);

            // The year goes out as a two-byte short in machine byte order, which puts the low byte
            // first on little-endian hosts. Month and day follow as single bytes, so the length
            // byte 0x04 is 2+1+1.
            byte[] dataPacket = // 4B_xx_xx_04_YMD
            [
                0x00, 0x00, data.Date.type, 0x04, // 头部
                .. BitConverter.GetBytes((short)year), (byte)month, (byte)day // 年-月-日
            ];
            Logger.LogInfo("Date: " + data.Date.value);
            SendByteData(dataPacket);
        }

        if (data.Time.show)
        {
            // Expects three colon-separated integers; each is cast to a single byte, so the length
            // byte is 0x03.
            var timeParts = data.Time.value.Split(':');
            var hour = int.Parse(timeParts[0]);
            var minute = int.Parse(timeParts[1]);
            var second = int.Parse(timeParts[2]);

            byte[] dataPacket = // 4B_xx_xx_03_HMS
            [
                0x00, 0x00, data.Time.type, 0x03, // 头部
                (byte)hour, (byte)minute, (byte)second // 时-分-秒
            ];
            Logger.LogInfo("Time: " + data.Time.value);
            SendByteData(dataPacket);
        }

        if (data.Weekday.show)
        {
            // Matching is exact and case-sensitive on the English or Chinese names. Any other
            // value leaves 0, and the packet is still sent with 0.
            var weekday = 0;
            switch (data.Weekday.value)
            {
                case "Monday":
                case "星期一":
                    weekday = 1;
                    break;
                case "Tuesday":
                case "星期二":
                    weekday = 2;
                    break;
                case "Wednesday":
                case "星期三":
                    weekday = 3;
                    break;
                case "Thursday":
                case "星期四":
                    weekday = 4;
                    break;
                case "Friday":
                case "星期五":
                    weekday = 5;
                    break;
                case "Saturday":
                case "星期六":
                    weekday = 6;
                    break;
                case "Sunday":
                case "星期日":
                    weekday = 7;
                    break;
            }

            // The payload is one byte: 1 for Monday through 7 for Sunday, as mapped above.
            byte[] dataPacket = // 4B_xx_xx_01_YY
            [
                0x00, 0x00, data.Weekday.type, 0x01, // 头部
                (byte)weekday // 星期几
            ];
            Logger.LogInfo("Weekday: " + data.Weekday.value);
            SendByteData(dataPacket);
        }

        if (data.CPUTemperature.show)
        {
            // The payload is the unit code byte followed by the reading times 100 as a two-byte
            // short. For example, 45.67 becomes 4567 (0x11D7), sent as D7 11 on a little-endian
            // host. The cast truncates the fraction, and the short holds readings only up to
            // 327.67. value.Value throws if the reading is null while show is set.
            byte[] dataPacket = // 4B_xx_xx_03_T_th_tl
            [
                0x00, 0x00, data.CPUTemperature.type, 0x03, // 头部
                temperatureUnitCode, // 温度单位（°C/°F）
                .. BitConverter.GetBytes((short)(data.CPUTemperature.value.Value * 100)) // 温度值
            ];
            Logger.LogInfo($"CPU温度: {data.CPUTemperature.value}");
            SendByteData(dataPacket);
        }

        if (data.CPUUsage.show)
        {
            // Percentages are scaled by 100 into a short, so 12.5 becomes 1250, with the fraction
            // beyond two decimals truncated.
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.CPUUsage.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.CPUUsage.value.Value * 100)) // 使用率值
            ];
            Logger.LogInfo($"CPU使用率: {data.CPUUsage.value}");
            SendByteData(dataPacket);
        }

        if (data.CPUPower.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.CPUPower.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.CPUPower.value.Value * 100)) // 功率值
            ];
            Logger.LogInfo($"CPU功率: {data.CPUPower.value}");
            SendByteData(dataPacket);
        }

        if (data.CPUFanSpeed.show)
        {
            // Fan speed is sent unscaled, so a reading of 1500 goes out as 1500.
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.CPUFanSpeed.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)data.CPUFanSpeed.value.Value) // 风扇转速值
            ];
            Logger.LogInfo($"CPU风扇转速: {data.CPUFanSpeed.value}");
            SendByteData(dataPacket);
        }

        if (data.CPUModel.show)
        {
            // The model name is sent as UTF-8 bytes, split into chunks of at most 60 bytes each.
            var byteArray = Encoding.UTF8.GetBytes(data.CPUModel.value);
            var maxLength = 60;

            if (byteArray.Length > maxLength)
            {
                // For example, a 130-byte name gives ceil(130/60) = 3 packets carrying 60, 60 and
                // 10 bytes, with chunk indexes 0, 1 and 2 in byte 1.
                var packetCount = (int)Math.Ceiling(byteArray.Length / (double)maxLength);

                for (var i = 0; i < packetCount; i++)
                {
                    var offset = i * maxLength;
                    // The last chunk takes the remainder. Splitting happens on byte counts, so a
                    // multi-byte character can be cut across two chunks.
                    var length = Math.Min(maxLength, byteArray.Length - offset);
                    var dataPacket = new byte[length + 4]; // 4B_xx_xx_xx..., N字节数据
                    dataPacket[0] = 0x00; // 头部
                    dataPacket[1] = (byte)i;
                    dataPacket[2] = data.CPUModel.type;
                    dataPacket[3] = (byte)length;
                    Buffer.BlockCopy(byteArray, offset, dataPacket, 4, length);
                    // The full string is logged once per chunk, not just the chunk's part.
                    Logger.LogInfo("CPU型号: " + data.CPUModel.value);
                    SendByteData(dataPacket);
                }
            }
            else
            {
                // A name of 60 bytes or less goes out as one packet with index 0; an empty name
                // yields a bare 4-byte header with length 0.
                var dataPacket = new byte[byteArray.Length + 4]; // 4B_xx_xx_xx..., N字节数据
                dataPacket[0] = 0x00; // 头部
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CPUModel.type;
                dataPacket[3] = (byte)byteArray.Length;
                Buffer.BlockCopy(byteArray, 0, dataPacket, 4, byteArray.Length);
                Logger.LogInfo("CPU型号: " + data.CPUModel.value);
                SendByteData(dataPacket);
            }
        }

        // Same layout as the CPU temperature packet, including the shared unit code byte.
        if (data.GPUTemperature.show)
        {
            byte[] dataPacket = // 4B_xx_xx_03_T_th_tl
            [
                0x00, 0x00, data.GPUTemperature.type, 0x03, // 头部
                temperatureUnitCode, // 温度单位（°C/°F）
                .. BitConverter.GetBytes((short)(data.GPUTemperature.value.Value * 100)) // 温度值
            ];
            Logger.LogInfo($"GPU温度: {data.GPUTemperature.value}");
            SendByteData(dataPacket);
        }

        if (data.GPUMemoryUsage.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.GPUMemoryUsage.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.GPUMemoryUsage.value.Value * 100)) // 内存使用率值
            ];
            Logger.LogInfo($"GPU内存使用率: {data.GPUMemoryUsage.value}");
            SendByteData(dataPacket);
        }

        if (data.GPUPower.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.GPUPower.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.GPUPower.value.Value * 100)) // 功耗值
            ];
            Logger.LogInfo($"GPU功率: {data.GPUPower.value}");
            SendByteData(dataPacket);
        }

        if (data.GPUModel.show)
        {
            // Chunked exactly like the CPU model, including the 60-byte limit and the per-chunk
            // index.
            var byteArray = Encoding.UTF8.GetBytes(data.GPUModel.value);
            var maxLength = 60;

            if (byteArray.Length > maxLength)
            {
                var packetCount = (int)Math.Ceiling(byteArray.Length / (double)maxLength);

                for (var i = 0; i < packetCount; i++)
                {
                    var offset = i * maxLength;
                    var length = Math.Min(maxLength, byteArray.Length - offset);
                    var dataPacket = new byte[length + 4]; // 4B_xx_xx_xx..., N字节数据
                    dataPacket[0] = 0x00; // 头部
                    dataPacket[1] = (byte)i;
                    dataPacket[2] = data.GPUModel.type;
                    dataPacket[3] = (byte)length;
                    Buffer.BlockCopy(byteArray, offset, dataPacket, 4, length);
                    Logger.LogInfo("GPU型号: " + data.GPUModel.value);
                    SendByteData(dataPacket);
                }
            }
            else
            {
                var dataPacket = new byte[byteArray.Length + 4]; // 4B_xx_xx_xx..., N字节数据
                dataPacket[0] = 0x00; // 头部
                dataPacket[1] = 0x00;
                dataPacket[2] = data.GPUModel.type;
                dataPacket[3] = (byte)byteArray.Length;
                Buffer.BlockCopy(byteArray, 0, dataPacket, 4, byteArray.Length);
                Logger.LogInfo("GPU型号: " + data.GPUModel.value);
                SendByteData(dataPacket);
            }
        }

        // Scaled by 100 into a short, like the CPU usage.
        if (data.RAMUsage.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.RAMUsage.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.RAMUsage.value.Value * 100)) // 使用率值
            ];
            Logger.LogInfo($"RAM使用率: {data.RAMUsage.value}");
            SendByteData(dataPacket);
        }

        // Also multiplied by 100 into a short, so it fits only while the reading stays at or below
        // 327.67.
        if (data.AvailableRAM.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.AvailableRAM.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.AvailableRAM.value.Value * 100)) // 可用值
            ];
            Logger.LogInfo($"可用RAM: {data.AvailableRAM.value}");
            SendByteData(dataPacket);
        }

        // Unscaled, like the CPU fan; the same layout is used for case fan 2 below.
        if (data.CaseFan1Speed.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.CaseFan1Speed.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)data.CaseFan1Speed.value.Value) // 风扇转速值
            ];
            Logger.LogInfo($"机箱风扇1转速: {data.CaseFan1Speed.value}");
            SendByteData(dataPacket);
        }

        if (data.CaseFan2Speed.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.CaseFan2Speed.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)data.CaseFan2Speed.value.Value) // 风扇转速值
            ];
            Logger.LogInfo($"机箱风扇2转速: {data.CaseFan2Speed.value}");
            SendByteData(dataPacket);
        }

        if (data.HDDTemperature.show)
        {
            byte[] dataPacket = // 4B_xx_xx_03_T_th_tl
            [
                0x00, 0x00, data.HDDTemperature.type, 0x03, // 头部
                temperatureUnitCode, // 温度单位（°C/°F）
                .. BitConverter.GetBytes((short)(data.HDDTemperature.value.Value * 100)) // 温度值
            ];
            Logger.LogInfo($"HDD温度: {data.HDDTemperature.value}");
            SendByteData(dataPacket);
        }

        if (data.HDDUsage.show)
        {
            byte[] dataPacket = // 4B_xx_xx_02_th_tl
            [
                0x00, 0x00, data.HDDUsage.type, 0x02, // 头部
                .. BitConverter.GetBytes((short)(data.HDDUsage.value.Value * 100)) // 使用率值
            ];
            Logger.LogInfo($"HDD使用率: {data.HDDUsage.value}");
            SendByteData(dataPacket);
        }

        if (data.UploadSpeed.show)
        {
            // Unlike the short casts, Convert.ToInt32 rounds to the nearest integer, with ties
            // going to even, so 0.125 becomes 12.5 and then 12. The result fills a four-byte
            // payload. Out-of-range results throw OverflowException.
            byte[] dataPacket = // 4B_xx_xx_04_u_ux_lx_lu
            [
                0x00, 0x00, data.UploadSpeed.type, 0x04, // 头部
                .. BitConverter.GetBytes(Convert.ToInt32(data.UploadSpeed.value.Value * 100))
            ];
            Logger.LogInfo($"上传速度: {data.UploadSpeed.value}");
            SendByteData(dataPacket);
        }

        if (data.DownloadSpeed.show)
        {
            byte[] dataPacket = // 4B_xx_xx_04_u_ux_lx_lu
            [
                0x00, 0x00, data.DownloadSpeed.type, 0x04, // 头部
                .. BitConverter.GetBytes(Convert.ToInt32(data.DownloadSpeed.value.Value * 100))
            ];
            Logger.LogInfo($"下载速度: {data.DownloadSpeed.value}");
            SendByteData(dataPacket);
        }
    }

    /// <summary>
    ///     发送自定义字符串
    /// </summary>
    /// <param name="customStr"></param>
    public void SendCustomStr(string customStr)
    {
        // Null is treated as empty text, which sends a single header-only packet with length 0.
        customStr ??= "";

        // Custom text always uses this fixed type code rather than a per-field type.
        byte type = 0x70; // 自定义字符串

        var byteArray = Encoding.UTF8.GetBytes(customStr);
        var maxLength = 60;

        // Chunked into 60-byte pieces with an index in byte 1, the same as the model names.
        if (byteArray.Length > maxLength)
        {
            var packetCount = (int)Math.Ceiling(byteArray.Length / (double)maxLength);

            for (var i = 0; i < packetCount; i++)
            {
                var offset = i * maxLength;
                var length = Math.Min(maxLength, byteArray.Length - offset);
                var dataPacket = new byte[length + 4]; // 4B_xx_xx_xx..., N字节数据
                dataPacket[0] = 0x00; // 头部
                dataPacket[1] = (byte)i;
                dataPacket[2] = type;
                dataPacket[3] = (byte)length;
                Buffer.BlockCopy(byteArray, offset, dataPacket, 4, length);
                Logger.LogInfo("自定义字符串: " + customStr);
                SendByteData(dataPacket);
            }
        }
        else
        {
            var dataPacket = new byte[byteArray.Length + 4]; // 4B_xx_xx_xx..., N字节数据
            dataPacket[0] = 0x00; // 头部
            dataPacket[1] = 0x00;
            dataPacket[2] = type;
            dataPacket[3] = (byte)byteArray.Length;
            Buffer.BlockCopy(byteArray, 0, dataPacket, 4, byteArray.Length);
            Logger.LogInfo("自定义字符串: " + customStr);
            SendByteData(dataPacket);
        }
    }

    /// <summary>
    ///     发送字节数据
    /// </summary>
    /// <param name="dataPacket"></param>
    public void SendByteData(byte[] dataPacket)
    {
        // Formatted before the device check so that every branch can log the packet as
        // dash-separated hex, such as "00-00-..".
        var dataString = BitConverter.ToString(dataPacket);
        if (device != null && device.IsConnected)
        {
            try
            {
                var success = device.Write(dataPacket);
                if (success)
                {
                    Logger.LogInfo("Data written successfully: " + dataString);
                    // Pauses 50 ms after each successful write. A SendData call with many shown
                    // fields therefore blocks its caller at least 50 ms per packet.
                    Thread.Sleep(50);
                }
                else
                {
                    Logger.LogInfo("Failed to write data: " + dataString);

                    // A failed write triggers a reopen only when the device now reports
                    // disconnected; the packet is not resent either way.
                    if (!device.IsConnected)
                    {
                        // 发送失败重新打开设备
                        OpenDevice();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Write are logged and swallowed, with no reopen attempt.
                Logger.LogInfo("Failed to write data: " + dataString);
                ex.LogExceptionWithCaller("Failed to write data");
            }
        }
        else
        {
            Logger.LogInfo("Failed to write data: " + dataString);
            // A missing or disconnected handle triggers a reopen. The current packet is dropped
            // and not retried after the reopen.
            OpenDevice();
        }
    }
}
