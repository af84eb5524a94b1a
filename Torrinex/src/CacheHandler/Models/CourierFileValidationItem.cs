/*
 * A tree node that describes an item by name, alias, guid string and file name, with its child
 * nodes held in Properties.
 */
using System.Collections.Generic;

namespace Torrinex.CacheHandler.Models
{
    public class CourierFileValidationItem
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Guid { get; set; }
        public string Filename { get; set; }
        public List<CourierFileValidationItem> Properties { get; set; }
    }
}
