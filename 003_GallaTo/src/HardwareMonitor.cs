/*
 * Declares an empty hardware monitor class with a parameterless constructor.
 */
using Microsoft.HomeServer.SDK.Interop.v1;

namespace GallaTo
{
    class HardwareMonitor
    {
        public HardwareMonitor()
        {
            
        }
    }
}
