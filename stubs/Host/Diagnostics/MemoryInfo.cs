// Stand-in for the host application's memory information: the machine's physical memory.
using Microsoft.VisualBasic.Devices;

namespace Zenlelio.Micro.Diagnostics
{
    /// <summary>
    /// The physical memory in bytes, read when created.
    /// </summary>
    public class MemoryInfo
    {
        public MemoryInfo()
        {
            var computer = new ComputerInfo();
            this.TotalPhysicalMemory = (long)computer.TotalPhysicalMemory;
            this.AvailablePhysicalMemory = (long)computer.AvailablePhysicalMemory;
        }

        public long TotalPhysicalMemory { get; }

        public long AvailablePhysicalMemory { get; }
    }
}
