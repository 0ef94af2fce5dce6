/*
 * Bench tests for the LHE board hardware that print register values and readings to the debug
 * output and make no assertions. Each test first calls Init to enable the motherboard 5 V rail.
 * The tests then talk either to LhePio port expanders built directly at I2C addresses 0x20 and
 * 0x21, or to the LheBoard, EnergyMonitorPump and EnergyMonitorHotel objects reached through their
 * Instance properties. Init checks the static _runOnce flag, so only the first test run in the
 * process enables 5 V and waits for it.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using GHI.Hardware;
using Microsoft.SPOT.Hardware;
using HWModules;

namespace CPFUnitTests
{
  [TestClass()]
  class LheBoardUnitTests
  {
    /// <summary>
    /// Reusable text buffer that TestSystemEnergyMonitors clears before building each printed line;
    /// 64 is only the starting capacity.
    /// </summary>
    private StringBuilder sbTemp = new StringBuilder(64);
    /// <summary>
    /// Static so that the flag set by Init holds across the separate test-class instances in one
    /// run.
    /// </summary>
    private static bool _runOnce;
    private static bool _runonce;

    [TestMethod()]
    public void TestReadAllRegisters()
    {
      Init();

      // test loop for I2C bus speed, one frequency works and one does not

      const byte iAddress = 0x20;

      Thread.Sleep( 500 );

      // instantiate the I2C slave device on the bus, AUX_I2C is on I2C4
      LhePio pio = new LhePio( new I2CDevice.Configuration( iAddress, 200 ), 6 );
      Thread.Sleep( 1000 );

      // db is shared by all four reads and passed by ref. A register is printed only when
      // readRegister returns true, so a failed read prints nothing.
      byte db = 0;
      if ( pio.readRegister( LhePio.Command.Input, ref db ) )
        Debug.Print( "input register: \t" + db );

      if ( pio.readRegister( LhePio.Command.Output, ref db ) )
        Debug.Print( "output register: \t" + db );

      if ( pio.readRegister( LhePio.Command.Polarity, ref db ) )
        Debug.Print( "polarity register: \t" + db );

      if ( pio.readRegister( LhePio.Command.Config, ref db ) )
        Debug.Print( "config register: \t" + db );





      // test reads
      const byte iAddress2 = 0x21;
      // Repeats the same four-register dump at address 0x21 with a 400 kHz clock, where the first
      // device used 200 kHz. No settling delay comes before these reads.
      LhePio pio2 = new LhePio( new I2CDevice.Configuration( iAddress2, 400 ), 6 );

      db = 0;
      if ( pio2.readRegister( LhePio.Command.Input, ref db ) )
        Debug.Print( "input register: \t" + db );

      if ( pio2.readRegister( LhePio.Command.Output, ref db ) )
        Debug.Print( "output register: \t" + db );

      if ( pio2.readRegister( LhePio.Command.Polarity, ref db ) )
        Debug.Print( "polarity register: \t" + db );

      if ( pio2.readRegister( LhePio.Command.Config, ref db ) )
        Debug.Print( "config register: \t" + db );
    }

    [TestMethod()]
    public void TestSetupIo()
    {
      Init();

      // Enables 5 V here as well, because Init returns without doing anything once an earlier test
      // has run it.
      MotherBoard mb = MotherBoard.Instance;
      mb.Enable5V();
      Thread.Sleep( 500 );
      byte regValue = 0;

      // Outputs and direction are written only to the 0x21 expander; the 0x20 expander is only
      // read back at the end.
      LhePio piolhe = new LhePio( new I2CDevice.Configuration( 0x21, 400 ), 6 );
      LhePio piomb = new LhePio( new I2CDevice.Configuration( 0x20, 400 ), 6 );

      Thread.Sleep( 1000 );

      // set values of all register before direction to prevent power up glitches
      piolhe.setOutputs( LhePio.RegOutput.Gps1_SleepN | LhePio.RegOutput.Gps2_SleepN | LhePio.RegOutput.Cell_SleepN 
        | LhePio.RegOutput.Pump_15V | LhePio.RegOutput.Rio_3V | LhePio.RegOutput.Rio_Sleep );

      if ( piolhe.readRegister( LhePio.Command.Output, ref regValue ) )
        Debug.Print( "output register: \t" + regValue );

      LhePio.RegConfiguration configuration = 0;          // all inputs
      piolhe.setPortDirections( configuration );

      if ( piolhe.readRegister( LhePio.Command.Config, ref regValue ) )
        Debug.Print( "config register: \t" + regValue );

      // all bits high will clear LHE power output state
      LhePio.RegOutput outputValue = (LhePio.RegOutput.Gps1_SleepN | LhePio.RegOutput.Gps2_SleepN | LhePio.RegOutput.Cell_SleepN
            | LhePio.RegOutput.Hz144_Signal | LhePio.RegOutput.Hz120_Signal | LhePio.RegOutput.Hz100_Signal
            | LhePio.RegOutput.FiveVoltsOn | LhePio.RegOutput.Pump_15V | LhePio.RegOutput.Rio_3V | LhePio.RegOutput.Rio_Sleep);

      // Adds the three Hz signal bits and FiveVoltsOn to the bits set by the first setOutputs
      // call. The reads that follow show the result on both expanders.
      piolhe.setOutputs( outputValue );

      if ( piolhe.readRegister( LhePio.Command.Output, ref regValue ) )
        Debug.Print( "output register: \t" + regValue );

      if ( piolhe.readRegister( LhePio.Command.Config, ref regValue ) )
        Debug.Print( "config register: \t" + regValue );

      if ( piomb.readRegister( LhePio.Command.Config, ref regValue ) )
        Debug.Print( "config register: \t" + regValue );

      if ( piomb.readRegister( LhePio.Command.Input, ref regValue ) )
        Debug.Print( "input register: \t" + regValue );
    }

    [TestMethod()]
    public void TestLheSleep()
    {
      Init();
      HWModules.LheBoard lhe = LheBoard.Instance;

      // Only calls Sleep on the board; nothing is read back or printed.
      lhe.Sleep( 3 );
    }

    [TestMethod()]
    public void TestLheBatteryCommunications()
    {
      Init();
      HWModules.LheBoard lhe = LheBoard.Instance;

      ulong sampleCounter = 0;
      ulong lastSuccessfulSampleCounter = 0;
      ulong timedoutCounter = 0;
      uint count = 1000;

      // The pre-decrement makes the loop run 999 times for count = 1000, not 1000.
      while ( --count != 0 )
      {
        // test UpdateLheState
        if ( lhe.UpdateBatteryBank() )
        {
          // single line print including system state
          lhe.PrintBatteryData();

          sampleCounter++;
        }
        else
        {
          timedoutCounter++;
          lastSuccessfulSampleCounter++;
          Debug.Print( "[LOG_DATA] " + sampleCounter + " " + timedoutCounter + " " + lastSuccessfulSampleCounter ); 
        }
        // The summary and reset run whenever sampleCounter is a multiple of 10, and that includes
        // 0. Before the first success, each failure prints the log line twice and resets
        // lastSuccessfulSampleCounter at once. After, say, the 10th success, later failures keep
        // resetting it until another success moves the count to 11.
        if ( sampleCounter % 10 != 0 ) continue;
        lastSuccessfulSampleCounter = 0;
        Debug.Print( "[LOG_DATA] " + sampleCounter + " " + timedoutCounter + " " + lastSuccessfulSampleCounter ); 
      }
    }

    [TestMethod()]
    public void TestLhePumpPowerAndEnergyMonitor()
    {
      Init();

      HWModules.LheBoard lhe = LheBoard.Instance;

      EnergyMonitorPump pump = EnergyMonitorPump.Instance;

      Debug.Print( "Enabling Pump Power, observe LED if JP6 installed." );
      lhe.EnablePumpPower( true );

      // The loop has no braces, so the ten readings print back to back. The single one-second
      // sleep comes after the loop, not between readings.
      for ( int j = 0; j < 10; j++ )
        Debug.Print( pump.getVoltsAndMilliAmps().ToString() );
      Thread.Sleep( 1000 );

      Debug.Print( "Disable Pump Power, observe LED if JP6 installed." );
      lhe.EnablePumpPower( false );
    }
    
    [TestMethod()]
    public void TestLhePumpEnergyMonitor()
    {
      Init();

      EnergyMonitorPump pump = EnergyMonitorPump.Instance;
      // Takes 100 readings 100 ms apart, about 10 s in all, through EngrLogger.Comment rather than
      // Debug.Print.
      for ( int j = 0; j < 100; j++ )
      {
        Thread.Sleep( 100 );
        EngrLogger.Comment( pump.getVoltsAndMilliAmps().ToString() );
      }
    }

    [TestMethod()]
    public void TestSystemEnergyMonitors()
    {
      Debug.Print( "\r\nStarting LHE Board Unit Tests, TestSystemEnergyMonitors" );
      Init();

      // turn off pump power
      LheBoard lhe = LheBoard.Instance;
      // Pump power is switched off here so that the first pass of the loop below measures with the
      // pump off.
      lhe.EnablePumpPower( false );

      EnergyMonitorPump pump = EnergyMonitorPump.Instance;
      EnergyMonitorHotel hotel = EnergyMonitorHotel.Instance;

      // LHE board energy monitors are the LTC2946 ICs
      // before changing the Ctrl B Reg to exclude the rising edge of the onboard current sense resistors, the values were 168 & 172 (wrong)
      sbTemp.Clear();
      sbTemp.Append( "Pump register A: " );
      byte r = pump.ReadCtlARegister();
      sbTemp.Append( r.ToString() );
      sbTemp.Append( "  register B: " );
      r = pump.ReadCtlBRegister();          // CTRL B overrides CTRL A
      sbTemp.Append( r.ToString() );
      Debug.Print( sbTemp.ToString() );

      sbTemp.Clear();
      sbTemp.Append( "Hotel register A: " );
      r = hotel.ReadCtlARegister();
      sbTemp.Append( r.ToString() );
      sbTemp.Append( "  register B: " );
      r = hotel.ReadCtlBRegister();
      sbTemp.Append( r.ToString() );
      Debug.Print( sbTemp.ToString() );

      // Each getVICE call replaces the whole struct, so these NaN values are only a starting
      // value.
      EnergyMonitorPump.EM_VICE vice;
      vice.volts = Double.NaN;
      vice.milliAmps = Double.NaN;
      vice.milliJoules = Double.NaN;

      // test current on/off
      // test volts on/off
      for ( int j = 0; j < 2; j++ )
      {
        for ( int i = 0; i < 10; i++ )
        {
          sbTemp.Clear();

          vice = pump.getVICE();
          // "F2" prints two decimals; a NaN field prints as NaN.
          sbTemp.Append( "\tPump Volts:\t" + vice.volts.ToString( "F2" ) + "\tPump milliamps:\t" + vice.milliAmps.ToString( "F2" ) + "\tPump Joules:\t" + vice.milliJoules.ToString( "F2" ) );
          vice.volts = Double.NaN;
          vice.milliAmps = Double.NaN;
          vice.milliJoules = Double.NaN;

          vice = hotel.getVICE();
          sbTemp.Append( "\tHotel Volts:\t" + vice.volts.ToString( "F2" ) + "\tHotel milliamps:\t" + vice.milliAmps.ToString( "F2" ) + "\tHotel Joules:\t" + vice.milliJoules.ToString( "F2" ) );

          Debug.Print( sbTemp.ToString() );
          Thread.Sleep( 1000 );
        }

        Debug.Print( "Resetting Energy Accumulators" );
        // Resetting the accumulators between passes means the joules printed in the second pass
        // cover only the time the pump is on.
        pump.ResetAccumulators();
        hotel.ResetAccumulators();

        Debug.Print( "Enabling pump power" );
        lhe.EnablePumpPower( true );
      }
      lhe.EnablePumpPower( false );
      Debug.Print( "Done" );
    }

    /// <summary>
    /// Powers the 5 V rail once per process: the first call enables 5 V and waits 100 ms, and every
    /// later call returns at once because _runOnce is static.
    /// </summary>
    public void Init()
    {
      // only do once, do in lhe test & mb test
      if ( _runOnce ) return;
      _runOnce = true;

      MotherBoard mb = MotherBoard.Instance;
      mb.Enable5V();
      Thread.Sleep( 100 );
    }

    ~LheBoardUnitTests()
    {
    }
  }
}
