namespace Zetetic.Ldap.Schema
{
    /// <summary>
    /// Enumerates the three types of directory object classes.
    /// </summary>
    public enum ObjectClassType
    {
        /// <summary>
        /// An structural objectClass.
        /// </summary>
        Structural,
        /// <summary>
        /// An auxiliary objectClass.
        /// </summary>
        Auxiliary,
        /// <summary>
        /// An abstract objectClass.
        /// </summary>
        Abstract,
        /// <summary>
        /// The type is unknown.
        /// </summary>
        Unknown
    }
}
