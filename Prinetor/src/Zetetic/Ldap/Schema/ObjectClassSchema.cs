using System.Collections.Generic;

namespace Zetetic.Ldap.Schema
{
    /// <summary>
    /// An object class of the directory schema: its name, the class it derives from and the
    /// attributes it must and may have.
    /// </summary>
    public class ObjectClassSchema
    {
        public ObjectClassSchema()
        {
            MustHave = new List<AttributeSchema>();
            MayHave = new List<AttributeSchema>();
        }

        public string DisplayName { get; set; }

        public string SuperiorClassName { get; set; }

        public List<AttributeSchema> MustHave { get; set; }

        public List<AttributeSchema> MayHave { get; set; }
    }
}
