/*
 * Declares a public helper class that has no members.
 */
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using NHibernate;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class PropertyTypeHelper
    {
         
    }
}
