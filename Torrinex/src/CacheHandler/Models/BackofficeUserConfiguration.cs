/*
 * A plain settings holder with string fields, an access flag, two Guid start nodes and a list of
 * app names; Apps stays null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace Torrinex.CacheHandler.Models
{
    internal class BackofficeUserConfiguration
    {
        public string CloudUserType { get; set; }
        public string EmailMatch { get; set; }
        public string UserType { get; set; }
        public string Language { get; set; }
        public bool DisableBackOfficeAccess { get; set; }
        public Guid StartNodeContent { get; set; }
        public Guid StartNodeMedia { get; set; }
        public List<String> Apps { get; set; }
    }
}
