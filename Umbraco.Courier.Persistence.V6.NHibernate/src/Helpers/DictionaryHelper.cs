/*
 * Reads and writes dictionary items and their per-language translations through an NHibernate
 * session. Items form a tree through their `Parent` GUID, with `DictionaryRoot` as the parent of
 * top-level items. Translations are `CmsLanguageText` rows keyed by item `Id` plus language id,
 * and `SetValue` inserts or updates them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class DictionaryHelper
    {
        /// <summary>
        /// Parent value for top-level items: `GetTopMostItems` lists its children, and `Create`
        /// falls back to it.
        /// </summary>
        internal static Guid DictionaryRoot = new Guid("41C7638D-F529-4BFF-853E-59A0C2FB1BDE");

        /// <summary>
        /// The item is built with a fresh GUID but is not saved; the caller must persist it.
        /// </summary>
        public static CmsDictionary Create(string key, string parentKey, ISession session)
        {
            var newItem =
                new CmsDictionary();

            newItem.Key = key;
            newItem.Id = Guid.NewGuid();
            newItem.Parent = DictionaryRoot;

            if (!String.IsNullOrEmpty(parentKey))
            {
                // An unknown `parentKey` is ignored, so the item is placed at the root instead of
                // failing.
                var parentItem = Get(parentKey, session);

                if (parentItem != null)
                    newItem.Parent = parentItem.Id;
            }

            return newItem;
        }

        public static CmsDictionary Get(string key, ISession session)
        {
            // The key is bound as a parameter. If several items share a key, the first returned is
            // used, and null is returned when none matches.
            var item = session.CreateQuery("from CmsDictionary c where c.Key = :key").SetParameter("key", key)
                .List<CmsDictionary>().FirstOrDefault();

            return item;
        }

        public static List<CmsDictionary> GetTopMostItems(ISession session)
        {
            return GetChildItems(DictionaryRoot, session);
        }

        public static List<CmsDictionary> GetChildItems(string key, ISession session)
        {
            var item = Get(key, session);

            // An unknown key gives an empty list rather than null, so callers can iterate
            // directly.
            if (item == null)
                return new List<CmsDictionary>();

            return GetChildItems(item.Id, session);
        }

        public static List<CmsDictionary> GetChildItems(Guid id, ISession session)
        {
            var items = session.CreateCriteria<CmsDictionary>()
                .Add(Restrictions.Eq("Parent", id)).List<CmsDictionary>().ToList();

            return items;
        }

        public static bool HasChildren(Guid id, ISession session)
        {
            // Counts children in the database instead of loading them; any count above zero means
            // true.
            var c = session.CreateCriteria<CmsDictionary>()
                .SetProjection(Projections.Count("Id")).Add(Restrictions.Eq("Parent", id));

            var r = c.UniqueResult<int>();

            return (r > 0);
        }

        public static CmsLanguageText GetTranslation(CmsDictionary dictionaryItem, UmbracoLanguage language, ISession session)
        {
            // A translation is identified by the item's GUID together with the language id as an
            // int; null means no text exists yet for that language.
            var trans =
                session.CreateCriteria<CmsLanguageText>().Add(Restrictions.Eq("UniqueId", dictionaryItem.Id)).Add(
                    Restrictions.Eq("LanguageId", (int)language.Id)).List<CmsLanguageText>().FirstOrDefault();

            return trans;
        }

        public static UmbracoLanguage Language(string culture, ISession session)
        {
            // Matches the culture string exactly against `LanguageIsocode`, returning null when no
            // language has it.
            var lang =
                session.CreateCriteria<UmbracoLanguage>()
                .Add(Restrictions.Eq("LanguageIsocode", culture)).List<UmbracoLanguage>()
                .FirstOrDefault();

            return lang;
        }

        public static List<UmbracoLanguage> AllLanguages(ISession session)
        {
            var langs =
                session.CreateCriteria<UmbracoLanguage>()
                .List<UmbracoLanguage>().ToList();

            return langs;
        }

        public static void SetValue(CmsDictionary dictionaryItem, UmbracoLanguage language, string value, ISession session)
        {
            // Acts as an upsert. With no existing row, a new text is saved; otherwise the loaded
            // row's value is replaced and updated, so each item keeps at most one text per
            // language through this path.
            var translation = GetTranslation(dictionaryItem, language, session);

            if (translation == null)
            {
                translation = new CmsLanguageText();
                translation.LanguageId = language.Id;
                translation.UniqueId = dictionaryItem.Id;
                translation.Value = value;
                session.Save(translation);
            }
            else
            {
                translation.Value = value;
                session.Update(translation);
            }
        }

        public static IList<CmsLanguageText> Translations(Guid guid, ISession session)
		{
			// Returns the texts for every language of one item; the list is empty if the item has
			// no translations.
			IList<CmsLanguageText> translations =
                session.CreateCriteria<CmsLanguageText>()
				.Add(Restrictions.Eq("UniqueId", guid)).List<CmsLanguageText>();
			return translations;
		}
    }
}
