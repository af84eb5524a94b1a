/*
 * Pairs a retry count with a task id, and stamps the local time at construction; that time cannot
 * be changed afterwards.
 */
using System;

namespace Torrinex.CacheHandler.Markers
{
    public class RetryMessage
    {
        private readonly DateTime _date;

        public RetryMessage()
        {
            _date = DateTime.Now;
        }

        public DateTime Date
        {
            get { return _date; }
        }

        public int Retry { get; set; }
        public Guid TaskId { get; set; }
    }
}
