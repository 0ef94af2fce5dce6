/*
 * Times 10,000 enqueue and dequeue operations on a System.Collections.Queue. A millisecond
 * timestamp is printed before and after each loop, and the loops use the local Queue.
 */
using System;
using System.Collections;
using System.Text;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using SWModules;
using HWModules;

namespace CPFUnitTests
{
    class MsgQueueUnitTest
    {
        [TestMethod]
        public void TestMsgQ()
        {
            Queue Q = new Queue();
            FIFOQueue pkQ = MessageQueue.Instance;
            
            StringBuilder sBld = new StringBuilder(64);

            Debug.Print("Enqueing");
            // A timestamp before and after each loop, to the millisecond, brackets its duration.
            Debug.Print(DateTime.Now.ToString("HH:mm:ss.fff"));
            for (int cnt = 0; cnt < 10000; cnt++)
            {
                Q.Enqueue(cnt);
            }
            Debug.Print(DateTime.Now.ToString("HH:mm:ss.fff"));
            Debug.Print("Count = " + Q.Count.ToString());
            
            Debug.Print("Dequeing");
            Debug.Print(DateTime.Now.ToString("HH:mm:ss.fff"));
            for (int i = 0; i < 10000; i++)
            {
                // Items come out in insertion order, 0 through 9999. Printing each one happens
                // inside the second timed span, so that interval includes the printing as well as
                // the dequeue.
                Debug.Print(Q.Dequeue().ToString());
            }
            Debug.Print(DateTime.Now.ToString("HH:mm:ss.fff"));
        }
    }
}
