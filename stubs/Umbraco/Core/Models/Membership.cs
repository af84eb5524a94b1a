// Stand-in for the CMS host: the backoffice user, read from the umbracoUser table.
using System.Collections.Generic;

namespace Umbraco.Core.Models.Membership
{
    public interface IUserType
    {
        int Id { get; }
        string Alias { get; }
    }

    public interface IUser
    {
        int Id { get; }
        string Name { get; }
        string Email { get; }
        string Username { get; }
        IUserType UserType { get; }
        IEnumerable<string> AllowedSections { get; }
    }

    public class UserType : IUserType
    {
        public int Id { get; set; }
        public string Alias { get; set; }
    }

    public class User : IUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public bool IsApproved { get; set; }
        public string RawPasswordValue { get; set; }
        public IUserType UserType { get; set; }
        public IEnumerable<string> AllowedSections { get; set; }
    }
}
