/*
 * Drives HidSender against a file that stands in for the display and reads every report back as
 * bytes, in order. A report is a zero byte, a chunk index, a reading code and a payload length,
 * followed by the payload. PlugInDevice must run before a send, because it points the sender at
 * the test's device file through the environment.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace N90.Service.Tests
{
    public class HidSenderTests
    {
        [Fact]
        public void SendDataSendsEachShownReadingInItsLayout()
        {
            using var state = new SharedState();
            state.PlugInDevice();
            var data = SharedState.NewHardwareData();
            data.Date.value = "2024-05-17"; // hidden: sends nothing
            data.Time.show = true;
            data.Time.value = "13:05:09";
            data.CPUTemperature.show = true;
            data.CPUTemperature.value = 50.5f;
            data.CaseFan1Speed.show = true;
            data.CaseFan1Speed.value = 1234;
            data.UploadSpeed.show = true;
            data.UploadSpeed.value = 1234.5;
            data.GPUModel.show = true;
            data.GPUModel.value = new string('G', 70);

            // The second argument becomes the unit byte of the temperature report, which is 0x01
            // below.
            new HidSender(20785, 8199).SendData(data, 0x01);

            var packets = state.Packets();
            // There are six reports: the hidden date adds none, and the 70-character model needs
            // two.
            Assert.Equal(new byte[] { 0x02, 0x10, 0x23, 0x23, 0x40, 0x60 }, packets.Select(p => p[2]).Order());
            // The time payload is three bytes: hour, minute, second.
            Assert.Equal(new byte[] { 0, 0, 0x02, 3, 13, 5, 9 }, packets.Single(p => p[2] == 0x02));
            // The unit byte comes first, then 50.5 × 100 = 5050 as a two-byte short in
            // BitConverter order, so the length is 3.
            Assert.Equal((byte[])[0, 0, 0x10, 3, 0x01, .. BitConverter.GetBytes((short)5050)], packets.Single(p => p[2] == 0x10));
            Assert.Equal((byte[])[0, 0, 0x40, 2, .. BitConverter.GetBytes((short)1234)], packets.Single(p => p[2] == 0x40));
            // Upload speed is also scaled by 100 but takes four bytes, since 1234.5 × 100 = 123450
            // does not fit in a short.
            Assert.Equal((byte[])[0, 0, 0x60, 4, .. BitConverter.GetBytes(123450)], packets.Single(p => p[2] == 0x60));
            var model = packets.Where(p => p[2] == 0x23).ToList();
            // Text is split into payloads of at most 60 bytes, so 70 bytes give chunk 0 with 60
            // and chunk 1 with 10.
            Assert.Equal(new byte[] { 0, 60, 1, 10 }, new[] { model[0][1], model[0][3], model[1][1], model[1][3] });
            Assert.Equal(data.GPUModel.value, Encoding.UTF8.GetString([.. model[0][4..], .. model[1][4..]]));
        }

        [Fact]
        public void SendDataFailureReachesTheCaller()
        {
            using var state = new SharedState();
            state.PlugInDevice();
            var data = SharedState.NewHardwareData();
            data.CPUTemperature.show = true;
            data.CPUTemperature.value = null;

            // A shown reading whose value is null makes SendData throw, and the exception reaches
            // the caller.
            Assert.Throws<InvalidOperationException>(() => new HidSender(20785, 8199).SendData(data, 0));
        }

        [Fact]
        public void CustomTextIsSentInIndexedChunks()
        {
            using var state = new SharedState();
            state.PlugInDevice();
            var sender = new HidSender(20785, 8199);

            // 130 characters become chunks of 60, 60 and 10 with indices 0 to 2, and null still
            // sends one empty chunk 0.
            sender.SendCustomStr(new string('x', 130));
            sender.SendCustomStr(null!);

            var packets = state.Packets();
            Assert.All(packets, p => Assert.Equal(0x70, p[2]));
            Assert.Equal(new[] { "0:60", "1:60", "2:10", "0:0" }, packets.Select(p => $"{p[1]}:{p[3]}"));
            // Every report is four header bytes longer than its payload.
            Assert.All(packets, p => Assert.Equal(p[3] + 4, p.Length));
        }

        [Fact]
        public void MissingDeviceIsOpenedOnTheNextSend()
        {
            using var state = new SharedState();
            var sender = new HidSender(20785, 8199);

            // No device variable is set yet, so nothing is sent and the sender reports no
            // connection.
            sender.SendCustomStr("lost");
            Assert.False(sender.IsDeviceConnected);

            state.PlugInDevice();
            // The first send after plugging in only opens the device, and its text is not written.
            sender.SendCustomStr("opens the device");
            Assert.True(sender.IsDeviceConnected);
            Assert.Empty(state.Packets());

            sender.SendCustomStr("sent");
            Assert.Equal("sent", Encoding.UTF8.GetString(state.Packets().Single()[4..]));
        }
    }
}
