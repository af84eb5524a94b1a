/*
 * A message record stamped with the local time at construction; it also carries message text, an
 * optional exception and a sender name.
 */
using System;

namespace Torrinex.CacheHandler.Markers
{
    public class PortalMessage
    {
        private readonly DateTime _date;

        public PortalMessage()
        {
            _date = DateTime.Now;
        }
        public DateTime Date
        {
            get { return _date; }
        }

        public string Message { get; set; }
        public Exception Ex { get; set; }
        public string Sender { get; set; }

    }
}
