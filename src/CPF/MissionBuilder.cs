using System;

namespace CPF
{
    public static partial class Mission
    {
        public static void createStandardMission(float parkPressure, int a, int b, int c) { throw new NotImplementedException("issue 9"); }
        public static void documentMission() { throw new NotImplementedException("issue 9"); }
    }
}
