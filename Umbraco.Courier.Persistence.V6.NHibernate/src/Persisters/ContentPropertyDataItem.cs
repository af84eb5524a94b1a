/*
 * Registers ContentPropertyData with NHibernateProvider through the ItemCrud attribute, so the
 * provider adds this assembly's mappings; no methods are overridden here.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.Persisters
{
	using Umbraco.Courier.Core;
	using Umbraco.Courier.ItemProviders;
	using Umbraco.Courier.Core.Helpers;
	using Umbraco.Courier.Persistence.V6.NHibernate.Helpers;
	using EntityClasses;
	using Umbraco.Courier.Core.Diagnostics;

	[ItemCrud(typeof(ContentPropertyData), typeof(NHibernateProvider))]
	public class ContentPropertyDataItem : ItemCrud
	{
	}
}
