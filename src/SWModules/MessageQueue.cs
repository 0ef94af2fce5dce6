using System;
using System.Collections;

namespace SWModules
{
    /// <summary>
    /// The single queue between the serial handlers and the drivers. Handlers Enqueue the
    /// records they build; processQ hands records to their handlers in arrival order, and leaves
    /// records without a handler for Dequeue.
    /// </summary>
    public class MessageQueue
    {
        /// <summary>
        /// Upper bound of records handled by one processQMaxLimit call.
        /// </summary>
        public const int MaxLimit = 50;

        private static MessageQueue _instance;
        private static readonly object _lock = new object();
        private readonly ArrayList _records = new ArrayList();

        private MessageQueue() { }

        public static MessageQueue Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new MessageQueue();
                    return _instance;
                }
            }
        }

        public int Count
        {
            get { lock (_records) return _records.Count; }
        }

        public void Enqueue(QRecord record)
        {
            lock (_records) _records.Add(record);
        }

        /// <summary>
        /// Queues a copy of the first length bytes of buffer, as received now in the current
        /// state, for handler (null: for the caller to Dequeue).
        /// </summary>
        public void Enqueue(MessageHandler handler, byte[] buffer, int length)
        {
            QRecord record = new QRecord(handler);
            record.byteArray = new byte[length];
            Array.Copy(buffer, record.byteArray, length);
            record.timeStamp = DateTime.Now;
            record.state = SV.CurrentState;
            Enqueue(record);
        }

        /// <summary>
        /// Takes the oldest record, whether it has a handler or not; null when the queue is empty.
        /// </summary>
        public object Dequeue()
        {
            lock (_records)
            {
                if (_records.Count == 0) return null;
                object record = _records[0];
                _records.RemoveAt(0);
                return record;
            }
        }

        /// <summary>
        /// Handles the oldest record that has a handler.
        /// </summary>
        public int processQ()
        {
            return processQ(1);
        }

        /// <summary>
        /// Handles up to maxRecords records that have a handler, oldest first, and returns how
        /// many were handled.
        /// </summary>
        public int processQ(int maxRecords)
        {
            int handled = 0;
            while (handled < maxRecords)
            {
                QRecord record = null;
                lock (_records)
                {
                    for (int i = 0; i < _records.Count; i++)
                    {
                        QRecord r = (QRecord)_records[i];
                        if (r.handler == null) continue;
                        record = r;
                        _records.RemoveAt(i);
                        break;
                    }
                }
                if (record == null) break;
                record.handler(record);
                handled++;
            }
            return handled;
        }

        public int processQMaxLimit()
        {
            return processQ(MaxLimit);
        }
    }
}
