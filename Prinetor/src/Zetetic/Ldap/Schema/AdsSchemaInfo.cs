/*
 * Builds an in-memory map of the directory schema in one Initialize call. It reads the schema
 * naming context from the rootDSE, then pages through the attribute definitions beneath it and
 * afterwards the class definitions. Attributes must be loaded first, because each class resolves
 * its must and may attribute names through the attribute map. Lookups and GetValuesAsLanguageType
 * read only these two maps, so before Initialize they return null or fall back to plain strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace Zetetic.Ldap.Schema
{
    /// <summary>
    /// Reads an Active Directory schema: the attributeSchema and classSchema entries under the
    /// schema naming context named by the rootDSE.
    /// </summary>
    public class AdsSchemaInfo : ISchemaInfo
    {
        /// <summary>
        /// Keyed by lDAPDisplayName without regard to case, so 'CN' and 'cn' find the same entry; a
        /// later definition with the same name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, AttributeSchema> _attributes = new Dictionary<string, AttributeSchema>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ObjectClassSchema> _objectClasses = new Dictionary<string, ObjectClassSchema>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<AttributeSchema> Attributes => _attributes.Values;

        public IEnumerable<ObjectClassSchema> ObjectClasses => _objectClasses.Values;

        public void Initialize(LdapConnection conn)
        {
            var rootRequest = new SearchRequest(string.Empty, "(objectClass=*)", SearchScope.Base, "schemaNamingContext");
            // The rootDSE is read with an empty base and base scope; Entries[0] throws when the
            // server returns no entry.
            var root = ((SearchResponse)conn.SendRequest(rootRequest)).Entries[0];
            var schemaDn = (string)root.Attributes["schemaNamingContext"][0];

            // Only the container's immediate children are searched, and the helper follows the
            // paging cookie until every page has been read.
            var attributeEntries = new PagingHelper
            {
                Connection = conn,
                DistinguishedName = schemaDn,
                Filter = "(objectClass=attributeSchema)",
                Scope = SearchScope.OneLevel,
                Attrs = new[] { "lDAPDisplayName", "attributeSyntax", "oMSyntax" }
            };
            foreach (var entry in attributeEntries.GetResults())
            {
                var attribute = new AttributeSchema
                {
                    DisplayName = Value(entry, "lDAPDisplayName"),
                    LangType = MapSyntax(Value(entry, "attributeSyntax"), Value(entry, "oMSyntax"))
                };
                _attributes[attribute.DisplayName] = attribute;
            }

            var classEntries = new PagingHelper
            {
                Connection = conn,
                DistinguishedName = schemaDn,
                Filter = "(objectClass=classSchema)",
                Scope = SearchScope.OneLevel,
                Attrs = new[] { "lDAPDisplayName", "subClassOf", "mustContain", "systemMustContain", "mayContain", "systemMayContain" }
            };
            // Runs after the attribute loop on purpose: AttributesOf looks each name up in
            // _attributes, so swapping the two loops would leave MustHave and MayHave empty.
            foreach (var entry in classEntries.GetResults())
            {
                var objectClass = new ObjectClassSchema
                {
                    DisplayName = Value(entry, "lDAPDisplayName"),
                    SuperiorClassName = Value(entry, "subClassOf")
                };
                // The ordinary and system lists are merged, and any name with no attribute
                // definition is left out without error.
                objectClass.MustHave.AddRange(AttributesOf(entry, "mustContain", "systemMustContain"));
                objectClass.MayHave.AddRange(AttributesOf(entry, "mayContain", "systemMayContain"));
                _objectClasses[objectClass.DisplayName] = objectClass;
            }
        }

        public AttributeSchema GetAttribute(string attrName)
        {
            return _attributes.TryGetValue(attrName, out var attribute) ? attribute : null;
        }

        public ObjectClassSchema GetObjectClass(string ocName)
        {
            return _objectClasses.TryGetValue(ocName, out var objectClass) ? objectClass : null;
        }

        public ReadOnlyCollection<object> GetValuesAsLanguageType(SearchResultEntry se, string attrName)
        {
            // Returns null, not an empty list, when the entry lacks the attribute.
            if (!se.Attributes.Contains(attrName)) return null;

            var attribute = GetAttribute(attrName);
            // An attribute missing from the schema map is treated as a directory string, so its
            // values come back as strings.
            var langType = attribute?.LangType ?? AttrLangType.DirectoryString;
            var values = new List<object>();

            // Binary syntaxes are read as raw byte arrays and returned unconverted.
            if (langType == AttrLangType.OctetString || langType == AttrLangType.NtSID || langType == AttrLangType.NtSecurityDescriptor)
            {
                values.AddRange(se.Attributes[attrName].GetValues(typeof(byte[])));
                return values.AsReadOnly();
            }

            foreach (string value in se.Attributes[attrName].GetValues(typeof(string)))
            {
                switch (langType)
                {
                    // int.Parse and long.Parse throw on text that is not a fitting number, for
                    // example '3000000000' for an Int32 attribute.
                    case AttrLangType.Int32: values.Add(int.Parse(value)); break;
                    case AttrLangType.Int64: values.Add(long.Parse(value)); break;
                    // Only 'TRUE' in any letter case gives true; any other text, such as 'FALSE'
                    // or 'yes', gives false.
                    case AttrLangType.Boolean: values.Add(string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase)); break;
                    default: values.Add(value); break;
                }
            }
            return values.AsReadOnly();
        }

        private IEnumerable<AttributeSchema> AttributesOf(SearchResultEntry entry, params string[] attrNames)
        {
            // Walks each listed multi-valued attribute in turn and yields the definition for every
            // name found in _attributes; attributes the entry lacks are skipped.
            foreach (var attrName in attrNames)
            {
                if (!entry.Attributes.Contains(attrName)) continue;
                foreach (string name in entry.Attributes[attrName].GetValues(typeof(string)))
                {
                    var attribute = GetAttribute(name);
                    if (attribute != null) yield return attribute;
                }
            }
        }

        private static string Value(SearchResultEntry entry, string attrName)
        {
            // Returns only the first value, or null when the entry lacks the attribute.
            return entry.Attributes.Contains(attrName) ? (string)entry.Attributes[attrName].GetValues(typeof(string))[0] : null;
        }

        /// <summary>
        /// Maps an AD attributeSyntax (and oMSyntax where the syntax has several forms) to the
        /// language type its values take.
        /// </summary>
        private static AttrLangType MapSyntax(string attributeSyntax, string omSyntax)
        {
            switch (attributeSyntax)
            {
                case "2.5.5.1": return AttrLangType.DN;
                case "2.5.5.2": return AttrLangType.OID;
                case "2.5.5.3": return AttrLangType.CaseInsensitiveString;
                case "2.5.5.4": return AttrLangType.CaseInsensitiveString;
                case "2.5.5.5": return omSyntax == "22" ? AttrLangType.CaseInsensitiveString : AttrLangType.PrintableString;
                case "2.5.5.6": return AttrLangType.NumericString;
                case "2.5.5.7": return AttrLangType.DNBinary;
                case "2.5.5.8": return AttrLangType.Boolean;
                case "2.5.5.9": return AttrLangType.Int32;
                case "2.5.5.10": return AttrLangType.OctetString;
                case "2.5.5.11": return AttrLangType.GeneralizedTime;
                case "2.5.5.12": return AttrLangType.DirectoryString;
                case "2.5.5.13": return AttrLangType.OctetString;
                case "2.5.5.14": return AttrLangType.DNBinary;
                case "2.5.5.15": return AttrLangType.NtSecurityDescriptor;
                case "2.5.5.16": return AttrLangType.Int64;
                case "2.5.5.17": return AttrLangType.NtSID;
                default: return AttrLangType.OctetString;
            }
        }
    }
}
