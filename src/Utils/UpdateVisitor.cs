/*
 * Refreshes sensor readings by calling Update on each hardware node and then recursing into its
 * sub-hardware. Sensors and parameters need no action.
 */
using LibreHardwareMonitor.Hardware;
using System.ServiceProcess;
using N90.Shared.Services;
using N90.Service.Models;

namespace N90.Service.Utils
{
    // Simple visitor to update sensors
    public class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            // Each child is updated after its parent, because Accept leads back into VisitHardware
            // recursively.
            foreach (IHardware subHardware in hardware.SubHardware)
                subHardware.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }

        public void VisitParameter(IParameter parameter) { }
    }
}
