using N90.Service.Models;

namespace N90.Shared.Services
{
    public class TemperatureUnitService
    {
        /// <summary>
        /// Reads the Fahrenheit flag of setting.json on each call, so a change applies on the next
        /// pass.
        /// </summary>
        public bool IsFahrenheit()
        {
            return ServiceAppSettings.Load().Fahrenheit;
        }

        /// <summary>
        /// The unit byte of a temperature packet: 0x00 for °C, 0x01 for °F.
        /// </summary>
        public byte GetTemperatureUnitCode(bool fahrenheit)
        {
            return fahrenheit ? (byte)0x01 : (byte)0x00;
        }
    }
}
