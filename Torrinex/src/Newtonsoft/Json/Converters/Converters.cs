using System;

namespace Newtonsoft.Json.Converters
{
    #region IBinary
    /// <summary>
    /// Internal copies of Json.NET types that the serialization settings use.
    /// </summary>
    internal interface IBinary
    {
        byte[] ToArray();
    }
    #endregion

    #region IEntityKeyMember
    internal interface IEntityKeyMember
    {
        string Key { get; set; }
        object Value { get; set; }
    }
    #endregion

    #region IXmlDeclaration
    internal interface IXmlDeclaration : IXmlNode
    {
        string Version { get; }
        string Encoding { get; set; }
        string Standalone { get; set; }
    }
    #endregion
}

namespace Newtonsoft.Json
{
    #region IJsonLineInfo
    internal interface IJsonLineInfo
    {
        bool HasLineInfo();
        int LineNumber { get; }
        int LinePosition { get; }
    }
    #endregion

    #region JsonContainerType
    /// <summary>
    /// Specifies the state of the <see cref="JsonWriter"/>.
    /// </summary>
    internal enum JsonContainerType
    {
        /// <summary>
        /// No special JSON container.
        /// </summary>
        None,
        /// <summary>
        /// JSON object.
        /// </summary>
        Object,
        /// <summary>
        /// JSON array.
        /// </summary>
        Array,
        /// <summary>
        /// JSON constructor.
        /// </summary>
        Constructor
    }
    #endregion

    #region ReferenceLoopHandling
    /// <summary>
    /// Specifies reference loop handling options for the <see cref="JsonSerializer"/>.
    /// </summary>
    internal enum ReferenceLoopHandling
    {
        /// <summary>
        /// Throw a <see cref="JsonSerializationException"/> when a loop is encountered.
        /// </summary>
        Error,
        /// <summary>
        /// Ignore loop references and do not serialize.
        /// </summary>
        Ignore,
        /// <summary>
        /// Serialize loop references.
        /// </summary>
        Serialize
    }
    #endregion

    #region MissingMemberHandling
    /// <summary>
    /// Specifies missing member handling options for the <see cref="JsonSerializer"/>.
    /// </summary>
    internal enum MissingMemberHandling
    {
        /// <summary>
        /// Ignore a missing member and do not attempt to deserialize it.
        /// </summary>
        Ignore,
        /// <summary>
        /// Throw a <see cref="JsonSerializationException"/> when a missing member is encountered during deserialization.
        /// </summary>
        Error
    }
    #endregion

    #region NullValueHandling
    /// <summary>
    /// Specifies null value handling options for the <see cref="JsonSerializer"/>.
    /// </summary>
    internal enum NullValueHandling
    {
        /// <summary>
        /// Include null values when serializing and deserializing objects.
        /// </summary>
        Include,
        /// <summary>
        /// Ignore null values when serializing and deserializing objects.
        /// </summary>
        Ignore
    }
    #endregion

    #region DefaultValueHandling
    /// <summary>
    /// Specifies default value handling options for the <see cref="JsonSerializer"/>.
    /// </summary>
    [Flags]
    internal enum DefaultValueHandling
    {
        /// <summary>
        /// Include members where the member value is the same as the member's default value when serializing and deserializing objects.
        /// </summary>
        Include = 0,
        /// <summary>
        /// Ignore members where the member value is the same as the member's default value when serializing objects
        /// so that is is not written to JSON.
        /// This option will ignore all default values (e.g. <c>null</c> for objects and nullable; <c>0</c> for integers,
        /// decimals and floating point numbers; and <c>false</c> for booleans). The default value ignored can be changed by
        /// placing the <see cref="DefaultValueAttribute"/> on the property.
        /// </summary>
        Ignore = 1,
        /// <summary>
        /// Members with a default value but no JSON will be set to their default value when deserializing.
        /// </summary>
        Populate = 2,
        /// <summary>
        /// Ignore members where the member value is the same as the member's default value when serializing objects
        /// and sets members to their default value when deserializing.
        /// </summary>
        IgnoreAndPopulate = Ignore | Populate
    }
    #endregion

    #region ObjectCreationHandling
    /// <summary>
    /// Specifies how object creation is handled by the <see cref="JsonSerializer"/>.
    /// </summary>
    internal enum ObjectCreationHandling
    {
        /// <summary>
        /// Reuse existing objects, create new objects when needed.
        /// </summary>
        Auto = 0,
        /// <summary>
        /// Only reuse existing objects.
        /// </summary>
        Reuse = 1,
        /// <summary>
        /// Always create new objects.
        /// </summary>
        Replace = 2,
    }
    #endregion

    #region PreserveReferencesHandling
    /// <summary>
    /// Specifies reference handling options for the <see cref="JsonSerializer"/>. 
    /// Note that references cannot be preserved when a value is set via a non-default constructor such as types that implement <see cref="ISerializable"/>.
    /// </summary>
    [Flags]
    internal enum PreserveReferencesHandling
    {
        /// <summary>
        /// Do not preserve references when serializing types.
        /// </summary>
        None = 0,
        /// <summary>
        /// Preserve references when serializing into a JSON object structure.
        /// </summary>
        Objects = 1,
        /// <summary>
        /// Preserve references when serializing into a JSON array structure.
        /// </summary>
        Arrays = 2,
        /// <summary>
        /// Preserve references when serializing.
        /// </summary>
        All = Objects | Arrays
    }
    #endregion 
    
    #region TypeNameHandling
    /// <summary>
    /// Specifies type name handling options for the <see cref="JsonSerializer"/>.
    /// </summary>
    [Flags]
    internal enum TypeNameHandling
    {
        /// <summary>
        /// Do not include the .NET type name when serializing types.
        /// </summary>
        None = 0,
        /// <summary>
        /// Include the .NET type name when serializing into a JSON object structure.
        /// </summary>
        Objects = 1,
        /// <summary>
        /// Include the .NET type name when serializing into a JSON array structure.
        /// </summary>
        Arrays = 2,
        /// <summary>
        /// Always include the .NET type name when serializing.
        /// </summary>
        All = Arrays | Objects,
        /// <summary>
        /// Include the .NET type name when the type of the object being serialized is not the same as its declared type.
        /// </summary>
        Auto = 4
    }
    #endregion 

    #region DateParseHandling
    /// <summary>
    /// Specifies how date formatted strings, e.g. <c>"\/Date(1198908717056)\/"</c> and <c>"2012-03-21T05:40Z"</c>, are parsed when reading JSON.
    /// </summary>
    internal enum DateParseHandling
    {
        /// <summary>
        /// Date formatted strings are not parsed to a date type and are read as strings.
        /// </summary>
        None = 0,
        /// <summary>
        /// Date formatted strings are parsed to a <see cref="DateTime"/>.
        /// </summary>
        DateTime = 1,
        /// <summary>
        /// Date formatted strings are parsed to a <see cref="DateTimeOffset"/>.
        /// </summary>
        DateTimeOffset = 2
    }
    #endregion

    #region DateFormatHandling
    /// <summary>
    /// Specifies how dates are formatted when writing JSON text.
    /// </summary>
    internal enum DateFormatHandling
    {
        /// <summary>
        /// Dates are written in the ISO 8601 format, e.g. <c>"2012-03-21T05:40Z"</c>.
        /// </summary>
        IsoDateFormat = 0,
        /// <summary>
        /// Dates are written in the Microsoft JSON format, e.g. <c>"\/Date(1198908717056)\/"</c>.
        /// </summary>
        MicrosoftDateFormat = 1
    }
    #endregion

    #region DateTimeZoneHandling
    /// <summary>
    /// Specifies how to treat the time value when converting between string and <see cref="DateTime"/>.
    /// </summary>
    internal enum DateTimeZoneHandling
    {
        /// <summary>
        /// Treat as local time. If the <see cref="DateTime"/> object represents a Coordinated Universal Time (UTC), it is converted to the local time.
        /// </summary>
        Local = 0,    
        /// <summary>
        /// Treat as a UTC. If the <see cref="DateTime"/> object represents a local time, it is converted to a UTC.
        /// </summary>
        Utc = 1,
        /// <summary>
        /// Treat as a local time if a <see cref="DateTime"/> is being converted to a string.
        /// If a string is being converted to <see cref="DateTime"/>, convert to a local time if a time zone is specified.
        /// </summary>
        Unspecified = 2,
        /// <summary>
        /// Time zone information should be preserved when converting.
        /// </summary>
        RoundtripKind = 3
    }
    #endregion

    #region Formatting
    /// <summary>
    /// Specifies formatting options for the <see cref="JsonTextWriter"/>.
    /// </summary>
    internal enum Formatting
    {
        /// <summary>
        /// No special formatting is applied. This is the default.
        /// </summary>
        None = 0,
        /// <summary>
        /// Causes child objects to be indented according to the <see cref="JsonTextWriter.Indentation"/> and <see cref="JsonTextWriter.IndentChar"/> settings.
        /// </summary>
        Indented = 1
    }
    #endregion

    #region ReadType
    /// <summary>
    /// Names which typed read the reader is performing; has no documentation of its own.
    /// </summary>
    internal enum ReadType
    {
        Read,
        ReadAsInt32,
        ReadAsBytes,
        ReadAsString,
        ReadAsDecimal,
        ReadAsDateTime,
        ReadAsDateTimeOffset
    }
    #endregion

    #region StringEscapeHandling
    /// <summary>
    /// Specifies how strings are escaped when writing JSON text.
    /// </summary>
    internal enum StringEscapeHandling
    {
        /// <summary>
        /// Only control characters (e.g. newline) are escaped.
        /// </summary>
        Default,
        /// <summary>
        /// All non-ASCII and control characters (e.g. newline) are escaped.
        /// </summary>
        EscapeNonAscii,
        /// <summary>
        /// HTML (&lt;, &gt;, &amp;, &quot;, &apos;) and control characters (e.g. newline) are escaped.
        /// </summary>
        EscapeHtml
    }
    #endregion

    #region Constructor and Property Attributes
    /// <summary>
    /// Indicates whether a property is required when deserializing.
    /// </summary>
    internal enum Required
    {
        /// <summary>
        /// Indicated that the property is not required when deserializing.
        /// This is the default value.
        /// </summary>
        Default,
        /// <summary>
        /// Indicates that the property must be defined in JSON when deserializing.
        /// This option will not fail if the property has a value of null.
        /// Use <see cref="Always"/> to additionally check the value is also not null.
        /// </summary>
        AllowNull,
        /// <summary>
        /// Indicates that the property must be defined in JSON and have a non-null value when deserializing.
        /// </summary>
        Always
    }
    #endregion

    #region ConstructorHandling
    /// <summary>
    /// Specifies how constructors are used when initializing objects during deserialization by the <see cref="JsonSerializer"/>.
    /// </summary>
    internal enum ConstructorHandling
    {
        /// <summary>
        /// First attempt to use the public default constructor, then fall back to single paramatized constructor, then the non-public default constructor.
        /// </summary>
        Default,
        /// <summary>
        /// Json.NET will use a non-public default constructor before falling back to a paramatized constructor.
        /// </summary>
        AllowNonPublicDefaultConstructor
    }
    #endregion

    #region MemberSerialization
    /// <summary>
    /// Specifies the default serialization mode of a <see cref="JsonObjectAttribute"/>.
    /// </summary>
    internal enum MemberSerialization
    {
        /// <summary>
        /// All public members are serialized by default. Members can be excluded using <see cref="JsonIgnoreAttribute"/> or <see cref="NonSerializedAttribute"/>.
        /// This is the default member serialization mode.
        /// </summary>
        OptOut,
        /// <summary>
        /// Only members marked with <see cref="JsonPropertyAttribute"/> or <see cref="DataMemberAttribute"/> are serialized.
        /// This member serialization mode can also be set by marking the class with <see cref="DataContractAttribute"/>.
        /// </summary>
        OptIn,
        /// <summary>
        /// All public and private fields are serialized. Members can be excluded using <see cref="JsonIgnoreAttribute"/> or <see cref="NonSerializedAttribute"/>.
        /// This member serialization mode can also be set by marking the class with <see cref="SerializableAttribute"/>
        /// and setting IgnoreSerializableAttribute on <see cref="DefaultContractResolver"/> to false.
        /// </summary>
        Fields
    }
    #endregion
}
