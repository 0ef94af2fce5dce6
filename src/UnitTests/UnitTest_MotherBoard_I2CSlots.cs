using System.Threading;
using System.IO.Ports;
using Microsoft.VisualStudio.TestTools.UnitTesting;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using CPF;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_I2CSlots
    {
        [TestMethod]
        public void TestI2CFailure()
        {
            // slot 1 power module stack
            I2CPortBase slot1bat = new I2CPortBase(new I2CDevice.Configuration(0x37, 400), MotherBoard.SLOT1A_SEL0, MotherBoard.SLOT1A_SEL1);

            // the following is what the energy monitor does in its read/write methods
            byte[] i2c_hackbuf_write = new byte[1] { 0x1e }; // ctl_a register
            byte[] i2c_hackbuf_read = new byte[2];
            I2CDevice.I2CWriteTransaction i2c_cmd_w = slot1bat.CreateWriteTransaction(i2c_hackbuf_write);
            I2CDevice.I2CReadTransaction i2c_cmd_r = slot1bat.CreateReadTransaction(i2c_hackbuf_read);
            I2CDevice.I2CTransaction[] i2c_xaction = new I2CDevice.I2CTransaction[2] { i2c_cmd_w, i2c_cmd_r };

            // there is a case where the slot1 stack never responds
            int run = 10;
            // Pre-decrement with run starting at 10 makes nine passes, not ten.
            while( --run > 0 )
            {
                // The write of the register pointer and the two-byte read go out as one
                // transaction set, so no other access can land between them; the return value is
                // kept only for inspection in the debugger.
                int ret = slot1bat.Execute(i2c_xaction, 500);
                // One second between attempts leaves time to watch each try on a bus analyser.
                Thread.Sleep(1000);
            }

        }
        [TestMethod]
        public void TestMultipleI2CDevices()
        {
            // Polls the battery bus monitor, then both slot devices in turn, to see whether
            // alternating between them leaves the slot1 stack unresponsive.
            EnergyMonitorBatteryBus b = EnergyMonitorBatteryBus.Instance;
            EnergyMonitorLTC2946 d1 = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x67, 400), MotherBoard.SLOT1A_SEL0, MotherBoard.SLOT1A_SEL1);//battery slot
            EnergyMonitorLTC2946 d2 = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x12, 400), MotherBoard.SLOT1B_SEL0, MotherBoard.SLOT1B_SEL1);//cpf slot1 stack
            // Same address and select lines as d2, so raw transactions here hit the same device
            // the monitor object talks to.
            I2CPortBase slot1bat = new I2CPortBase(new I2CDevice.Configuration(0x12, 400), MotherBoard.SLOT1B_SEL0, MotherBoard.SLOT1B_SEL1);//cpf slot1 stack

            // the following is what the energy monitor does in its read/write methods
            byte[] i2c_hackbuf_write = new byte[1] { 0x1e }; // ctl_a register
            byte[] i2c_hackbuf_read = new byte[2];
            I2CDevice.I2CWriteTransaction i2c_cmd_w = slot1bat.CreateWriteTransaction(i2c_hackbuf_write);
            I2CDevice.I2CReadTransaction i2c_cmd_r = slot1bat.CreateReadTransaction(i2c_hackbuf_read);
            // Only the read is sent, so the device returns whatever its register pointer was left
            // at by d2's last access just before.
            I2CDevice.I2CTransaction[] i2c_xaction = new I2CDevice.I2CTransaction[1] { i2c_cmd_r };

            // there is a case where the slot1 stack never responds
            int run = 10;
            while (--run > 0)
            {
                EnergyMonitorLTC2946.EM_VandI tempx;

                tempx = b.getVandI();
                Thread.Sleep(1000);

                tempx = d2.getVandI();
                Thread.Sleep(1000);

                tempx = d1.getVandI();
                Thread.Sleep(1000);

                tempx = d2.getVandI();
                // Runs right after d2 with no sleep, so the raw read follows the monitor's own
                // transaction back to back.
                int ret = slot1bat.Execute(i2c_xaction, 500);

            }

        }
    }
}
