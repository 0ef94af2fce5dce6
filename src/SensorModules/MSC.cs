using System;

namespace SensorModules
{
    public class MSC
    {
        public enum SampleMode { deep, fit }
        public delegate void SendCommand();
    }
}
