using System;

namespace SensorModules
{
    public class MSC1 : MSC
    {
        public SampleMode CurrentMode;
        public static MSC1 Instance { get { throw new NotImplementedException("issue 8"); } }
        public void Wake() { throw new NotImplementedException("issue 8"); }
        public void ReqSensorConfig() { throw new NotImplementedException("issue 8"); }
        public void ReqSendErrorCount() { throw new NotImplementedException("issue 8"); }
        public void ReqPowerCount() { throw new NotImplementedException("issue 8"); }
        public void ReqMscSampleCount() { throw new NotImplementedException("issue 8"); }
        public void ReqSampleTime() { throw new NotImplementedException("issue 8"); }
        public void ReqMscConfig() { throw new NotImplementedException("issue 8"); }
        public void InitMsc() { throw new NotImplementedException("issue 8"); }
        public void Suspend() { throw new NotImplementedException("issue 8"); }
        public void ReqRTC() { throw new NotImplementedException("issue 8"); }
        public void ReqCTD() { throw new NotImplementedException("issue 8"); }
        public void ReqFitWindow() { throw new NotImplementedException("issue 8"); }
        public void ReqSpectra() { throw new NotImplementedException("issue 8"); }
        public void ReqMode() { throw new NotImplementedException("issue 8"); }
        public void SetRTC() { throw new NotImplementedException("issue 8"); }
        public void SendMode() { throw new NotImplementedException("issue 8"); }
        public void SetCTDValues(long time, float a, float b, float c) { throw new NotImplementedException("issue 8"); }
        public short SequenceSendCtdValues() { throw new NotImplementedException("issue 8"); }
        public short SequenceSendFitValues(int a, int b) { throw new NotImplementedException("issue 8"); }
        public short SequenceSendSpectraValues(int a, int b) { throw new NotImplementedException("issue 8"); }
        public short SequenceDownloadErrors() { throw new NotImplementedException("issue 8"); }
        public short SequenceGetConfigs(bool a) { throw new NotImplementedException("issue 8"); }
        public void startT1T2SampleSequence() { throw new NotImplementedException("issue 8"); }
        public void ResetSequencers() { throw new NotImplementedException("issue 8"); }
        public short SequenceT1T2Samples() { throw new NotImplementedException("issue 8"); }
        public short SequencePHandNO3Samples() { throw new NotImplementedException("issue 8"); }
        public short SequenceSample(SampleMode mode) { throw new NotImplementedException("issue 8"); }
        public short WaitForResponse(SendCommand cmd, TimeSpan timeout) { throw new NotImplementedException("issue 8"); }
        public short CheckStateAndTryAgain(short state, ref short seq, ref short remAttempts) { throw new NotImplementedException("issue 8"); }
        public short CheckStateAndAdvance(short state, ref short seq) { throw new NotImplementedException("issue 8"); }
    }
}
