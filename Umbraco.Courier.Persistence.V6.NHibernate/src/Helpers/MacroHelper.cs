/*
 * Maps between the Courier Macro model and the NHibernate CmsMacro entities, and looks macros and
 * macro property types up through an open ISession. Create and Update share one mapping path:
 * Create only allocates the entity and hands it to Update. Update looks up each property's type by
 * alias through GetMacroPropertyType, so those types should already exist in the session's
 * database. No method here saves anything, so the caller persists the returned entities.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class MacroHelper
    {
        /// <summary>
        /// Returns a new, unsaved CmsMacro filled by Update.
        /// </summary>
        public static CmsMacro Create(Macro macro, ISession session)
        {
            
            var m = new CmsMacro();
            m = Update(m, macro, session);

            return m;
        }

        /// <summary>
        /// Copies the four model fields into a new, unsaved entity and does not check whether a
        /// type with the same alias exists.
        /// </summary>
        public static CmsMacroPropertyType CreateMacroPropertyType(MacroPropertyType macroPropertyType)
        {
            return new CmsMacroPropertyType
                {
                    MacroPropertyTypeAlias = macroPropertyType.Alias,
                    MacroPropertyTypeBaseType = macroPropertyType.BaseType,
                    MacroPropertyTypeRenderAssembly = macroPropertyType.Assembly,
                    MacroPropertyTypeRenderType = macroPropertyType.Type
                };
        }

        /// <summary>
        /// Returns the first macro whose MacroAlias equals alias, or null when none matches.
        /// </summary>
        public static CmsMacro Get(string alias, ISession session)
        {
            var m = session.CreateCriteria<CmsMacro>()
                    .Add(Restrictions.Eq("MacroAlias", alias))
                    .List<CmsMacro>().FirstOrDefault();

            return m;

        }

        /// <summary>
        /// Loads every macro, sorted by MacroName.
        /// </summary>
        public static List<CmsMacro> GetAllMacros(ISession session)
        {
            var macros = session.Query<CmsMacro>()
                    .OrderBy(x => x.MacroName)
                    .ToList();

            return macros;
        }

        /// <summary>
        /// UniqueResult returns null when nothing matches and throws when more than one row has the
        /// alias.
        /// </summary>
        public static CmsMacroPropertyType GetMacroPropertyType(string alias, ISession session)
        {
            CmsMacroPropertyType p = session.CreateCriteria<CmsMacroPropertyType>()
                    .Add(Restrictions.Eq("MacroPropertyTypeAlias", alias))
                    .UniqueResult<CmsMacroPropertyType>();
            
            return p;

        }

        /// <summary>
        /// Overwrites every mapped field of m from macro and returns the same instance.
        /// </summary>
        public static CmsMacro Update(CmsMacro m, Macro macro, ISession session)
        {
            
            m.MacroAlias = macro.Alias;
            m.MacroCacheByPage = macro.CacheByPage;
            m.MacroCachePersonalized = macro.CachePersonalized;
            // The entity stores the inverse flag, so RenderContent true becomes MacroDontRender
            // false.
            m.MacroDontRender = !macro.RenderContent;
            m.MacroName = macro.Name;
            m.MacroPython = macro.DLRScript;
            m.MacroRefreshRate = macro.RefreshRate;
            m.MacroScriptAssembly = macro.Assembly;
            // Type takes precedence, and UserControl is used only when Type is null or empty.
            if (!string.IsNullOrEmpty(macro.Type))
            {
                m.MacroScriptType = macro.Type;
            }
            else
            {
                m.MacroScriptType = macro.UserControl;
            }
            m.MacroUseInEditor = macro.UseInEditor;
            m.MacroXslt = macro.Xslt;
            // The property collection is rebuilt rather than merged, so properties removed from
            // the model disappear from the entity.
            m.CmsMacroProperties.Clear();
            foreach (MacroProperty mp in macro.Properties)
            {
                var macroProp = new CmsMacroProperty
                    {
                        MacroPropertyHidden = !mp.Display,
                        MacroPropertyName = mp.Name,
                        MacroPropertyAlias = mp.Alias,
                        CmsMacro = m,
                        CmsMacroPropertyType = GetMacroPropertyType(mp.PropertyTypeAlias, session)
                    };

                m.CmsMacroProperties.Add(macroProp);
            }

            return m;
        }
    }
}
