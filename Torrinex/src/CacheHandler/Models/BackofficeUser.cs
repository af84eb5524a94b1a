/*
 * Holds one back-office user read from JSON, with both a legacy and a modern password hash.
 */
namespace Torrinex.CacheHandler.Models
{
    internal class BackofficeUser
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string UserType { get; set; }
        public string HashedPasword { get; set; }
        public string ModernHashedPasword { get; set; }
    }
}
