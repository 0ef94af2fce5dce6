/*
 * Exercises I2C ports directly. The first test builds a port at the hotel energy monitor's address
 * on the CTD slot and repeatedly executes a write that selects its control register. The second
 * test interleaves readings from the hotel monitor, two LTC2946 instances on different slots and a
 * raw port at address 18.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT.Hardware;
using System.Threading;

namespace CPFUnitTests.UT_MotherBoard
{
    [TestClass]
    public class UnitTest_MotherBoard_I2CSlots
    {
        [TestMethod]
        public void TestI2CFailure()
        {
            // Construct transactions for writing commands and receiving data
            I2CPortBase p = new I2CPortBase(new I2CDevice.Configuration(EnergyMonitorHotel.ADDRESS, EnergyMonitorHotel.I2C_BUS_CLOCK_KHZ), MotherBoard.I2C_CHANNEL_NAMES.CTD);
            byte[] writeBuf;
            byte[] readBuf;
            I2CDevice.I2CTransaction[] xActions;
            I2CDevice.I2CWriteTransaction xWrite1;
            I2CDevice.I2CReadTransaction xRead1;

            writeBuf = new byte[EnergyMonitorHotel.WRITE_BYTE_COUNT] { EnergyMonitorHotel.SELECT_EMHCONTROL_REGISTER };
            readBuf = new byte[EnergyMonitorHotel.READ_BYTE_COUNT];

            xWrite1 = p.CreateWriteTransaction(writeBuf);
            xRead1 = p.CreateReadTransaction(readBuf);

            // Only the write goes into the array, so each Execute sends the register select and
            // reads nothing back.
            xActions = new I2CDevice.I2CWriteTransaction[] { xWrite1 };

            int xTx;

            // Ten executions one second apart.
            for (int i = 10; i > 0; i--)
            {
                xTx = p.Execute(xActions, EnergyMonitorHotel.MAX_TIMEOUT_MS);
                Thread.Sleep(1000);
            }
        }

        [TestMethod]
        public void TestMultipleI2CDevices()
        {
            EnergyMonitorHotel emINA = EnergyMonitorHotel.Instance;

            EnergyMonitorLTC2946 emLTC1 = new EnergyMonitorLTC2946(new I2CDevice.Configuration(EnergyMonitorLTC2946.ADDRESS, EnergyMonitorLTC2946.I2C_BUS_CLOCK_KHZ), MotherBoard.I2C_CHANNEL_NAMES.POWER_CHARGE);
            // This LTC2946 and the raw port below both use address 18 on the CTD slot, so two
            // objects reach the same device address.
            EnergyMonitorLTC2946 emLTC2 = new EnergyMonitorLTC2946(new I2CDevice.Configuration((ushort) 18, (int)EnergyMonitorLTC2946.I2C_BUS_CLOCK_KHZ), MotherBoard.I2C_CHANNEL_NAMES.CTD);
            I2CPortBase i2c = new I2CPortBase(new I2CDevice.Configuration((ushort)18, (int)EnergyMonitorLTC2946.I2C_BUS_CLOCK_KHZ), MotherBoard.I2C_CHANNEL_NAMES.CTD);

            byte[] writeBuf;
            byte[] readBuf;
            I2CDevice.I2CTransaction[] xActions;
            I2CDevice.I2CWriteTransaction xWrite1;
            I2CDevice.I2CReadTransaction xRead1;

            writeBuf = new byte[EnergyMonitorLTC2946.WRITE_BYTE_COUNT] { EnergyMonitorLTC2946.SELECT_CONTROL_REGISTER };
            readBuf = new byte[EnergyMonitorLTC2946.READ_BYTE_COUNT];

            xWrite1 = i2c.CreateWriteTransaction(writeBuf);
            xRead1 = i2c.CreateReadTransaction(readBuf);

            // Only the read transaction is executed, so each Execute reads READ_BYTE_COUNT bytes
            // without first selecting a register.
            xActions = new I2CDevice.I2CTransaction[] { xRead1 };

            int xTx;
            EnergyMonitorLTC2946.EM_VandI xVI;

            // Each pass reads the hotel monitor, the power-charge LTC and the CTD-slot LTC one
            // second apart, then reads the power-charge LTC again and runs the raw read with no
            // pause between them.
            for (int i = 10; i > 0; i--)
            {
                xVI = emINA.getVoltsAndMilliAmps();
                Thread.Sleep(1000);
                xVI = emLTC1.getVandI();
                Thread.Sleep(1000);
                xVI = emLTC2.getVandI();
                Thread.Sleep(1000);
                xVI = emLTC1.getVandI();
                xTx = i2c.Execute(xActions, EnergyMonitorLTC2946.MAX_TIMEOUT_MS);
            }
        }
    }
}
