using System;

namespace CPF
{
    /// <summary>
    /// One leg of the descent: the pressure (dbar) to hold and how long to park there. Entry 0 is
    /// the park entry.
    /// </summary>
    public struct DescendEntry
    {
        public float pressure;
        public TimeSpan parkTime;
    }

    public static partial class Mission
    {
        public const int DescendTableLength = 10;
        public static DescendEntry[] descendTable = new DescendEntry[DescendTableLength];
    }
}
