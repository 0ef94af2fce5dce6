/*
 * Powers and initialises the optode, asks for all its settings, then takes five samples, draining
 * the message queue after each step so replies are handled.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SensorModules;
using HWModules;
using SWModules;
using System.Threading;


namespace CPFUnitTests
{
    class OptodeUnitTests
    {
        [ TestMethod ]
        public void TestOptode()
        {
            MotherBoard      mb       = MotherBoard.Instance;
            Optode1          optode1  = Optode1.Instance;
            MessageQueue     mq       = MessageQueue.Instance;

            optode1.powerUp();
            mq.processQ( 99 );

            optode1.init();
            Thread.Sleep( 500 );
            optode1.getAll();
            mq.processQ( 99 );
            Thread.Sleep( 2000 );

            // Each sample is followed by ten drains 100 ms apart, about 1 s.
            for( int i = 0; i < 5; i++ )
            {
                optode1.doSample();
                for( int j = 0; j < 10; j++ )
                {
                    mq.processQ();
                    Thread.Sleep( 100 );
                }
            }
        }
    }
}
