/*
 * Reads and writes 16-bit battery registers over I2C by command code. Every public Read method
 * passes one Cmd value to ReadWord, which sends the command byte and reads two bytes back in one
 * combined transaction, then assembles them low byte first. The four Write methods go through
 * WriteWord, which sends the command byte followed by the value's low and high bytes in a single
 * write. Both helpers reuse instance buffers and transaction arrays, so calls on one instance must
 * not overlap.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using Microsoft.VisualStudio.TestTools.UnitTesting;

using HWModules;

namespace CPFUnitTests
{
    class SMBusController : I2CPortBase
    {
        /// <summary>
        /// Codes count up by one from 0x00, so SerialNumber is 0x1C; ManufacturerName restarts at
        /// 0x20, leaving 0x1D to 0x1F unused and putting ManufacturerData at 0x23.
        /// </summary>
        private enum Cmd : byte
        {
            MfgAccess = 0x00,
            RemainingCapAlarm,
            RemainingTimeAlarm,
            BatteryMode,
            AtRate,
            AtRateTimeToFull,
            AtRateTimeToEmpty,
            AtRateOK,
            Temperature,
            Voltage,
            Current,
            AverageCurrent,
            MaxError,
            RelStateOfCharge,
            AbsStateOfCharge,
            RemainingCapacity,
            FullChargeCapacity,
            RunTimeToEmpty,
            AverageTimeToEmpty,
            AverageTimeToFull,
            ChargingCurrent,
            ChargingVoltage,
            BatteryStatus,
            CycleCount,
            DesignCapacity,
            DesignVoltage,
            SpecificationInfo,
            ManufacturerDate,
            SerialNumber,
            ManufacturerName = 0x20,
            DeviceName,
            DeviceChemistry,
            ManufacturerData,
        };

        private I2CDevice.I2CReadTransaction _rt;
        private I2CDevice.I2CWriteTransaction _wt;
        /// <summary>
        /// Allocated once and refilled on every call; _address holds the command byte for reads,
        /// and _writeWordBuff holds the command plus two data bytes.
        /// </summary>
        private byte[] _address = new byte[1];
        private byte[] _readWordBuff = new byte[2];
        private byte[] _writeWordBuff = new byte[3];
        /// <summary>
        /// Two slots so one Execute runs the command write and then the data read.
        /// </summary>
        private I2CDevice.I2CTransaction[] _wrTransaction = new I2CDevice.I2CTransaction[2];
        private I2CDevice.I2CTransaction[] _wTransaction = new I2CDevice.I2CTransaction[1];

        /// <summary>
        /// Bus configuration and slot number go straight to I2CPortBase; the slot defaults to 0.
        /// </summary>
        public SMBusController(I2CDevice.Configuration config, int slotnumber = 0) : base(config, slotnumber) { }

        /// <summary>
        /// Each Read wrapper returns the raw register word with no scaling, or 0 if the transfer
        /// fell short.
        /// </summary>
        public ushort ReadRemainingCapAlarm()
        {
            return ReadWord(Cmd.RemainingCapAlarm);
        }
        public ushort ReadRemainingTimeAlarm()
        {
            return ReadWord(Cmd.RemainingTimeAlarm);
        }
        public ushort ReadBatteryMode()
        {
            return ReadWord(Cmd.BatteryMode);
        }
        public ushort ReadAtRate()
        {
            return ReadWord(Cmd.AtRate);
        }
        public ushort ReadAtRateTimeToFull()
        {
            return ReadWord(Cmd.AtRateTimeToFull);
        }
        public ushort ReadAtRateTimeToEmpty()
        {
            return ReadWord(Cmd.AtRateTimeToEmpty);
        }
        public ushort ReadAtRateOK()
        {
            return ReadWord(Cmd.AtRateOK);
        }
        public ushort ReadTemperature()
        {
            return ReadWord(Cmd.Temperature);
        }
        public ushort ReadVoltage()
        {
            return ReadWord(Cmd.Voltage);
        }
        public ushort ReadCurrent()
        {
            return ReadWord(Cmd.Current);
        }
        public ushort ReadAverageCurrent()
        {
            return ReadWord(Cmd.AverageCurrent);
        }
        public ushort ReadMaxError()
        {
            return ReadWord(Cmd.MaxError);
        }
        public ushort ReadRelStateOfCharge()
        {
            return ReadWord(Cmd.RelStateOfCharge);
        }
        public ushort ReadAbsStateOfCharge()
        {
            return ReadWord(Cmd.AbsStateOfCharge);
        }
        public ushort ReadRemainingCapacity()
        {
            return ReadWord(Cmd.RemainingCapacity);
        }
        public ushort ReadFullChargeCapacity()
        {
            return ReadWord(Cmd.FullChargeCapacity);
        }
        public ushort ReadRunTimeToEmpty()
        {
            return ReadWord(Cmd.RunTimeToEmpty);
        }
        public ushort ReadAverageTimeToEmpty()
        {
            return ReadWord(Cmd.AverageTimeToEmpty);
        }
        public ushort ReadAverageTimeToFull()
        {
            return ReadWord(Cmd.AverageTimeToFull);
        }
        public ushort ReadChargingCurrent()
        {
            return ReadWord(Cmd.ChargingCurrent);
        }
        public ushort ReadChargingVoltage()
        {
            return ReadWord(Cmd.ChargingVoltage);
        }
        public ushort ReadBatteryStatus()
        {
            return ReadWord(Cmd.BatteryStatus);
        }
        public ushort ReadCycleCount()
        {
            return ReadWord(Cmd.CycleCount);
        }
        public ushort ReadDesignCapacity()
        {
            return ReadWord(Cmd.DesignCapacity);
        }
        public ushort ReadDesignVoltage()
        {
            return ReadWord(Cmd.DesignVoltage);
        }
        public ushort ReadSpecificationInfo()
        {
            return ReadWord(Cmd.SpecificationInfo);
        }
        public ushort ReadManufacturerDate()
        {
            return ReadWord(Cmd.ManufacturerDate);
        }
        public ushort ReadSerialNumber()
        {
            return ReadWord(Cmd.SerialNumber);
        }
        /// <summary>
        /// Uses the same two-byte read as the other registers, so only two bytes of the reply are
        /// returned.
        /// </summary>
        public ushort ReadManufacturerName()
        {
            return ReadWord(Cmd.ManufacturerName);
        }
        public ushort ReadDeviceName()
        {
            return ReadWord(Cmd.DeviceName);
        }
        public ushort ReadDeviceChemistry()
        {
            return ReadWord(Cmd.DeviceChemistry);
        }
        public ushort ReadManufacturerData()
        {
            return ReadWord(Cmd.ManufacturerData);
        }

        /// <summary>
        /// Builds a fresh write transaction for the command byte and a read into _readWordBuff on
        /// each call, then runs both in one Execute so the read follows the command.
        /// </summary>
        private ushort ReadWord(Cmd command)
        {
            _address[0] = (byte)command;
            _wrTransaction[0] = CreateWriteTransaction(_address);
            _wrTransaction[1] = CreateReadTransaction(_readWordBuff);

            // 500 is the transfer timeout in milliseconds, and fewer than the command byte and
            // both data bytes transferred counts as failure.
            if (Execute(_wrTransaction, 500) < _address.Length + _readWordBuff.Length)
            {
                // A register that really holds 0 returns the same value as a failed transfer, so
                // callers cannot tell the two apart.
                return (0);
            }
            else
            {
                // Little-endian assembly: bytes 0x34 then 0x12 give 0x34 + (0x12 << 8) = 0x1234,
                // which is 4660.
                ushort retVal = _readWordBuff[0];
                retVal += (ushort)(_readWordBuff[1] << 8);
                return (retVal);
            }
        }

        /// <summary>
        /// Only these four registers have write wrappers; each passes its value unchanged to
        /// WriteWord.
        /// </summary>
        public void WriteRemainingCapAlarm(ushort capAlarmThreshold)
        {
            WriteWord(Cmd.RemainingCapAlarm, capAlarmThreshold);
        }
        public void WriteRemainingTimeAlarm(ushort timeAlarmThreshold)
        {
            WriteWord(Cmd.RemainingTimeAlarm, timeAlarmThreshold);
        }
        public void WriteBatteryMode(ushort flagsBatteryMode)
        {
            WriteWord(Cmd.BatteryMode, flagsBatteryMode);
        }
        public void WriteAtRate(ushort estimatedCurrent)
        {
            WriteWord(Cmd.AtRate, estimatedCurrent);
        }

        private void WriteWord(Cmd command, ushort value)
        {
            _writeWordBuff[0] = (byte)command;
            // Low byte goes first: value 0x1234 fills the buffer as command, 0x34, 0x12, matching
            // ReadWord's byte order.
            _writeWordBuff[1] = (byte)(value & 0xFF);
            _writeWordBuff[2] = (byte)((value & 0xFF00) >> 8);
            _wTransaction[0] = CreateWriteTransaction(_writeWordBuff);
            // The transferred count is discarded, so the method returns the same way whether or
            // not all three bytes went out.
            Execute(_wTransaction, 500);
        }

    } // end SMBusController class
}
