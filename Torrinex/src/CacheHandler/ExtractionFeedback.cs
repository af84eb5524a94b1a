using System.Collections.Generic;
using System.Linq;

namespace Torrinex.CacheHandler
{
    /// <summary>
    /// This is used to send extraction events for the UI
    /// </summary>
    internal class ExtractionFeedback
    {
        public string ItemName { get; set; }
        public string ItemProvider { get; set; }
        public bool IsProcessed { get; set; }
        public IEnumerable<string> Resources { get; set; }

        /// <summary>
        /// This generates the message we are going to put onto the PubSub queue
        /// 
        /// Do not try to parse this in Javascript
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Processed messages never list resources.
            if (this.IsProcessed)
            {
                return string.Format("Processed [{0}] '{1}'", this.ItemProvider, this.ItemName);
            }
            
            var message = string.Format("Extracting [{0}] '{1}'",  this.ItemProvider, this.ItemName);


            // A null or empty Resources gives the plain "Extracting" message with no trailing
            // text.
            if (this.Resources != null && this.Resources.Any())
            {
                return string.Format("{0} with resources: {1}", message, string.Join(", ", this.Resources));
            }

            return message;
        }
    }
}
