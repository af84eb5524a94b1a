/*
 * Kinds of Umbraco items, from content and media through templates, macros and relation types.
 */
namespace Torrinex.CacheHandler.Models
{

    public enum UmbracoItemType
    {
        Content,
        Media,
        ContentType,
        MediaType,
        DataType,
        DictionaryItem,
        Language,
        Script,
        Stylesheet,
        Template,
        Macro,
        Relation,
        RelationType
    }

}
