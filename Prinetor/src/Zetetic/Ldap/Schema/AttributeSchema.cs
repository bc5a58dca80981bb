/*
 * Describes LDAP directory schema: attribute search flags, the language types attribute values map
 * to, a minimal attribute record, an interface that loads schema through a connection and reads
 * entry values by attribute, and an XML-bound entry pairing an OID with a syntax.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;
using System.Xml.Serialization;

namespace Zetetic.Ldap.Schema
{

    /// <summary>
    /// Each named flag is a separate bit, so flags combine with bitwise OR; for example Index |
    /// Tuple is 0x21.
    /// </summary>
    [Flags]
    public enum AdsSearchFlags
    {
        None = 0,
        Index = 0x00000001,
        Containerized = 0x00000002,
        AmbiguousNameResolution = 0x00000004,
        TombstonePreserve = 0x00000008,
        CopyPreserve = 0x00000010,
        Tuple = 0x00000020,
        VlvSubtree = 0x00000040
    }

    public enum AttrLangType
    {
        DirectoryString,
        CaseInsensitiveString,
        OID,
        NtSecurityDescriptor,
        NtSID,
        Boolean,
        DN,
        DNBinary,
        GeneralizedTime,
        PrintableString,
        NumericString,
        OctetString,
        Int32,
        Int64,
    }

    /// <summary>
    /// An attribute of the directory schema, with the language type its values take.
    /// </summary>
    public class AttributeSchema
    {
        public string DisplayName { get; set; }

        public AttrLangType LangType { get; set; }
    }

    /// <summary>
    /// An interface for a class that exposes LDAP directory schema information.
    /// </summary>
    public interface ISchemaInfo
    {
        void Initialize(LdapConnection conn);

        IEnumerable<AttributeSchema> Attributes { get; }

        IEnumerable<ObjectClassSchema> ObjectClasses { get; }

        AttributeSchema GetAttribute(string attrName);

        ObjectClassSchema GetObjectClass(string ocName);

        /// <summary>
        /// Values come back typed as object, so callers must cast each one themselves.
        /// </summary>
        ReadOnlyCollection<object> GetValuesAsLanguageType(SearchResultEntry se, string attrName);
    }

    public struct SchemaExtensionEntry
    {
        /// <summary>
        /// XmlSerializer reads oid and syntax as XML attributes, and the syntax text must match an
        /// AttrLangType member name.
        /// </summary>
        [XmlAttribute("oid")]
        public string OID;

        [XmlAttribute("syntax")]
        public AttrLangType Syntax;
    }
}
