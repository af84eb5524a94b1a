/*
 * Holds the progress of one extraction run so it can be polled: a FIFO queue of text messages plus
 * counters and flags. Extraction event handlers call Put and the Increment methods, while a reader
 * drains messages with Pop and reads the counters through the properties. The message queue is
 * static, so every instance reads and writes the same queue, whereas the counters, flags and
 * InstanceKey belong to each instance.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler
{
    /// <summary>
    /// This is part of the event asyncronous pubsub mechanism.
    /// 
    /// It will receive events that an item has been extracted or is being processed by the RevisionExtraction extractor.
    /// </summary>
    public sealed class EventFeedbackSubscriber 
    {
        /// <summary>
        /// Shared by all instances; the concurrent queue lets Put and Pop run on different threads.
        /// </summary>
        private static readonly ConcurrentQueue<string> ItemQueue = new ConcurrentQueue<string>();

        private readonly Guid _key;
        private bool _processingDone;
        private bool _databaseCreated = false;
        private int _itemsExtracted = 0;
        private int _itemsProcessed = 0;
        private int _totalCourierItemCount = 0;
        private int _totalCourierDocumentCount = 0;
        private string _revisionAlias = null;

        public EventFeedbackSubscriber()
        {
            _key = Guid.NewGuid();
        }

        public void Put(string item)
        {
            ItemQueue.Enqueue(item);
        }

        public string Pop()
        {
            string item;
            if (!ItemQueue.TryDequeue(out item))
            {
                // Null signals an empty queue, so a reader can loop until it gets null.
                return null;
            }

            return item;
        }

        public void SetCreatedDatabase()
        {
            _databaseCreated = true;
        }

        public void SetProcessingDone()
        {
            _processingDone = true;
            CourierLogHelper.Info<EventFeedbackSubscriber>("Processing is done");
        }

        public void SetTotalCourierItemCount(int items)
        {
            _totalCourierItemCount = items;
        }

        public void SetRevisionAlias(string revAlias)
        {
            _revisionAlias = revAlias;
        }

        public void SetTotalCourierDocumentCount(int items)
        {
            _totalCourierDocumentCount = items;
        }

        public void IncrementExtractedItems()
        {
            // Interlocked keeps concurrent increments from losing counts; the Set methods and
            // Reset use plain writes.
            Interlocked.Increment(ref _itemsExtracted);
        }

        public void IncrementProcessedItems()
        {
            Interlocked.Increment(ref _itemsProcessed);
        }

        /// <summary>
        /// The static message queue and the revision alias are not cleared, so messages left from a
        /// previous run stay queued.
        /// </summary>
        public void Reset()
        {
            _processingDone = false;
            _databaseCreated = false;
            _itemsExtracted = 0;
            _itemsProcessed = 0;
            _totalCourierItemCount = 0;
            _totalCourierDocumentCount = 0;
        }

        public Guid InstanceKey
        {
            get { return _key; }
        }

        public bool IsProcessingDone
        {
            get { return _processingDone; }
        }

        public int ItemsExtracted
        {
            get { return _itemsExtracted; }
        }

        public int ItemsProcessed
        {
            get { return _itemsProcessed; }
        }

        public int TotalCourierItemCount
        {
            get { return _totalCourierItemCount; }
        }

        public int TotalCourierDocumentCount
        {
            get { return _totalCourierDocumentCount; }
        }

        public bool HasItemsToProcess
        {
            // Both counts must be positive, e.g. 12 items but 0 documents gives false.
            get { return _totalCourierItemCount > 0 && _totalCourierDocumentCount > 0; }
        }

        public bool IsDatabaseCreated
        {
            get { return _databaseCreated; }
        }

        public string RevisionAlias
        {
            get { return _revisionAlias; }
        }
    }
}
