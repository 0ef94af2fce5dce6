using System;

namespace HWModules
{
    public class BuoyancyEngine
    {
        public static BuoyancyEngine Instance { get { throw new NotImplementedException("issue 6"); } }
        public void init() { throw new NotImplementedException("issue 6"); }
        public void initPumpMotor() { throw new NotImplementedException("issue 6"); }
        public void increaseBuoyancy(int jogVelocity, bool softStart) { throw new NotImplementedException("issue 6"); }
        public void decreaseBuoyancy(int jogVelocity) { throw new NotImplementedException("issue 6"); }
        public void stopMotor() { throw new NotImplementedException("issue 6"); }
        public void stopMotorAndCloseValve() { throw new NotImplementedException("issue 6"); }
        public void openMV() { throw new NotImplementedException("issue 6"); }
        public void closeMV() { throw new NotImplementedException("issue 6"); }
        public void getPumpMotorStats() { throw new NotImplementedException("issue 6"); }
        public int getBellowsADCValue() { throw new NotImplementedException("issue 6"); }
        public double getBellowsPositionStringPot(bool log) { throw new NotImplementedException("issue 6"); }
        public void calcPIDConstants(int samplePeriod) { throw new NotImplementedException("issue 6"); }
        public void InitializeReferenceGovernor(double target, double depth) { throw new NotImplementedException("issue 6"); }
        public int DualLeadDepthController(double target, double depth) { throw new NotImplementedException("issue 6"); }
    }
}
