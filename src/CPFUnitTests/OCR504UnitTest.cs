/*
 * Exercises the radiometer: powers the 12 V and 5 V rails, initialises the sensor, sends polls
 * while draining the message queue, then puts it back in command mode and removes its channel
 * power.
 */
using System.Threading;
using Microsoft.SPOT;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using HWModules;
using SensorModules;
using SWModules;

namespace CPFUnitTests
{
    [ TestClass ]
    public class OCR504UnitTest
    {

        #region Private Fields

        private MotherBoard mb;

        #endregion

        #region Private Methods

        private void InitUT()
        {
            mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
        }

        #endregion

        #region Public Methods

        [ TestMethod ]
        public void TestOCR504()
        {
            InitUT();

            Radiometer1 radiometer1 = Radiometer1.Instance;
            MessageQueue messagequeue = MessageQueue.Instance;

            radiometer1.init();
            Thread.Sleep( 1000 );
            radiometer1.sendPollSample();

            // The first poll gets five drains 500 ms apart, about 2.5 s.
            for( var i = 0; i < 5; i++ )
            {
                messagequeue.processQ();
                Thread.Sleep( 500 );
            }

            for( var i = 0; i < 5; i++ )
            {
                Debug.Print( "Sending pollSample" );
                radiometer1.sendPollSample();
                // Each poll gets ten slots. A slot drains the queue when it holds messages and
                // otherwise sleeps 500 ms, so a poll waits at most 5 s of sleep.
                for( var j = 0; j < 10; j++ )
                {
                    if( messagequeue.Count > 0 ) messagequeue.processQ();
                    else Thread.Sleep( 500 );
                }
            }

            radiometer1.sendStartCommandMode();

            mb.DisableChannelPower( ( int ) MotherBoard.ChannelNames.SatlanticOCR504 );
        }

        #endregion
    }
}
