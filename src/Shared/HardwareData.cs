/*
 * Defines the readings the display receives, one HardwareData property per field. Each reading
 * class only fixes its packet code and an empty start value. The worker fills values and show
 * flags on each pass, and SendData turns them into packets. The codes group by their high digit:
 * 0x0_ date and time, 0x1_ CPU, 0x2_ GPU, 0x3_ RAM, 0x4_ case fans, 0x5_ disk, 0x6_ network and
 * 0x7_ the custom string.
 */
namespace N90.Shared
{
    /// <summary>
    /// The readings sent to the display. They are left unset here; InitHardwareData builds them.
    /// </summary>
    public class HardwareData
    {
        /// <summary>
        /// null! only quiets the nullable warning; until something assigns them, these properties
        /// are really null, and reading .value through one throws NullReferenceException.
        /// </summary>
        public Date Date { get; set; } = null!;
        public Time Time { get; set; } = null!;
        public Weekday Weekday { get; set; } = null!;
        public CPUTemperature CPUTemperature { get; set; } = null!;
        public CPUUsage CPUUsage { get; set; } = null!;
        public CPUPower CPUPower { get; set; } = null!;
        public CPUFanSpeed CPUFanSpeed { get; set; } = null!;
        public CPUModel CPUModel { get; set; } = null!;
        public GPUTemperature GPUTemperature { get; set; } = null!;
        public GPUMemoryUsage GPUMemoryUsage { get; set; } = null!;
        public GPUPower GPUPower { get; set; } = null!;
        public GPUModel GPUModel { get; set; } = null!;
        public RAMUsage RAMUsage { get; set; } = null!;
        public AvailableRAM AvailableRAM { get; set; } = null!;
        public CaseFan1Speed CaseFan1Speed { get; set; } = null!;
        public CaseFan2Speed CaseFan2Speed { get; set; } = null!;
        public HDDTemperature HDDTemperature { get; set; } = null!;
        public HDDUsage HDDUsage { get; set; } = null!;
        public UploadSpeed UploadSpeed { get; set; } = null!;
        public DownloadSpeed DownloadSpeed { get; set; } = null!;
        public CustomString CustomString { get; set; } = null!;
    }

    /// <summary>
    /// One reading: whether it is shown, its code (byte 2 of its packet) and its value. Values
    /// start as "" or 0, never null, since SendData reads them without checks.
    /// </summary>
    public abstract class Reading<T>
    {
        /// <summary>
        /// False until set, so a reading stays hidden unless something turns it on.
        /// </summary>
        public bool show { get; set; }
        /// <summary>
        /// Get-only and set once by the constructor, so a subclass's packet code cannot change at
        /// run time.
        /// </summary>
        public byte type { get; }
        /// <summary>
        /// Numeric readings use a nullable T, so a sensor with no value can store null here even
        /// though each one starts at 0.
        /// </summary>
        public T value { get; set; }

        protected Reading(byte type, T value)
        {
            this.type = type;
            this.value = value;
        }
    }

    public class Date : Reading<string>
    {
        public Date() : base(0x01, "") { }
    }

    public class Time : Reading<string>
    {
        public Time() : base(0x02, "") { }
    }

    public class Weekday : Reading<string>
    {
        public Weekday() : base(0x03, "") { }
    }

    public class CPUTemperature : Reading<float?>
    {
        /// <summary>
        /// The int 0 converts to a float? holding 0, not to null.
        /// </summary>
        public CPUTemperature() : base(0x10, 0) { }
    }

    public class CPUUsage : Reading<float?>
    {
        public CPUUsage() : base(0x11, 0) { }
    }

    public class CPUPower : Reading<float?>
    {
        public CPUPower() : base(0x12, 0) { }
    }

    public class CPUFanSpeed : Reading<float?>
    {
        public CPUFanSpeed() : base(0x13, 0) { }
    }

    public class CPUModel : Reading<string>
    {
        public CPUModel() : base(0x14, "") { }
    }

    public class GPUTemperature : Reading<float?>
    {
        public GPUTemperature() : base(0x20, 0) { }
    }

    public class GPUMemoryUsage : Reading<float?>
    {
        public GPUMemoryUsage() : base(0x21, 0) { }
    }

    public class GPUPower : Reading<float?>
    {
        public GPUPower() : base(0x22, 0) { }
    }

    public class GPUModel : Reading<string>
    {
        public GPUModel() : base(0x23, "") { }
    }

    public class RAMUsage : Reading<float?>
    {
        public RAMUsage() : base(0x30, 0) { }
    }

    public class AvailableRAM : Reading<float?>
    {
        public AvailableRAM() : base(0x31, 0) { }
    }

    public class CaseFan1Speed : Reading<float?>
    {
        public CaseFan1Speed() : base(0x40, 0) { }
    }

    public class CaseFan2Speed : Reading<float?>
    {
        public CaseFan2Speed() : base(0x41, 0) { }
    }

    public class HDDTemperature : Reading<float?>
    {
        public HDDTemperature() : base(0x50, 0) { }
    }

    public class HDDUsage : Reading<float?>
    {
        public HDDUsage() : base(0x51, 0) { }
    }

    /// <summary>
    /// The two network speeds are double?, where the other numeric readings are float?.
    /// </summary>
    public class UploadSpeed : Reading<double?>
    {
        public UploadSpeed() : base(0x60, 0) { }
    }

    public class DownloadSpeed : Reading<double?>
    {
        public DownloadSpeed() : base(0x61, 0) { }
    }

    /// <summary>
    /// Sent apart from the other readings: the worker passes its value to SendCustomStr only when
    /// show is true.
    /// </summary>
    public class CustomString : Reading<string>
    {
        public CustomString() : base(0x70, "") { }
    }
}
