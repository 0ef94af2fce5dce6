using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using Microsoft.SPOT.Hardware;

using GHI.Hardware;
using GHI;

using CPF;
using HWModules;
using SWModules;

namespace CPFUnitTests
{
    static class InitTests
    {
       /// <summary>
       /// Use this method to initialize the Program.cpfState array, when unit testing, so that compilation is possible.
       /// Will not work on cpfState[] entries that are assigned new StateMachines class instances in the code.
       /// </summary>
        public static void InitGadgeteerForUnitTesting()
        {
            // 18 must match the number of slots in Program.cpfState; a smaller array throws
            // IndexOutOfRange.
            for(int i = 0; i < 18; i++)
            {
                // Overwrites every slot, including any state assigned earlier.
                Program.cpfState[i] = new DummyState();
            }
        }
    }
}
