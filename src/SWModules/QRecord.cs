using System;

namespace SWModules
{
    /// <summary>
    /// Handler that a driver gives each record it queues; MessageQueue.processQ calls it.
    /// </summary>
    public delegate void MessageHandler(QRecord qRecord);

    /// <summary>
    /// One message on the MessageQueue: the bytes a port received, when, in which state, and
    /// the handler that parses it. A record without a handler stays for the caller to Dequeue.
    /// </summary>
    public class QRecord
    {
        public byte[] byteArray;
        public int errorCode;
        public CPFStates state;
        public DateTime timeStamp;
        public MessageHandler handler;

        public QRecord() { }

        public QRecord(MessageHandler handler)
        {
            this.handler = handler;
        }
    }
}
