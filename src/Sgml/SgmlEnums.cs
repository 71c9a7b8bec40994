/*
 * Declares the named value sets that describe SGML document type definitions and their reading,
 * such as how an attribute must appear, its declared type, the case folding of names and the
 * reader's internal states; every set starts at zero.
 */
namespace Sgml
{
    public enum AttributePresence
    {
        /// <summary>
        /// DEFAULT is 0, so an uninitialized presence field reads as DEFAULT.
        /// </summary>
        DEFAULT = 0,
        FIXED = 1,
        REQUIRED = 2,
        IMPLIED = 3,
    }

    public enum AttributeType
    {
        DEFAULT = 0,
        CDATA = 1,
        ENTITY = 2,
        ENTITIES = 3,
        ID = 4,
        IDREF = 5,
        IDREFS = 6,
        NAME = 7,
        NAMES = 8,
        NMTOKEN = 9,
        NMTOKENS = 10,
        NUMBER = 11,
        NUMBERS = 12,
        NUTOKEN = 13,
        NUTOKENS = 14,
        NOTATION = 15,
        ENUMERATION = 16,
    }

    public enum CaseFolding
    {
        /// <summary>
        /// None is 0, so an unset case-folding field holds None.
        /// </summary>
        None = 0,
        ToUpper = 1,
        ToLower = 2,
    }

    public enum DeclaredContent
    {
        Default = 0,
        CDATA = 1,
        RCDATA = 2,
        EMPTY = 3,
    }

    public enum GroupType
    {
        None = 0,
        And = 1,
        Or = 2,
        Sequence = 3,
    }

    public enum LiteralType
    {
        CDATA = 0,
        SDATA = 1,
        PI = 2,
    }

    public enum Occurrence
    {
        Required = 0,
        Optional = 1,
        ZeroOrMore = 2,
        OneOrMore = 3,
    }

    /// <summary>
    /// Internal, so only code in this assembly can use these reader states.
    /// </summary>
    internal enum State
    {
        Initial = 0,
        Markup = 1,
        EndTag = 2,
        Attr = 3,
        AttrValue = 4,
        Text = 5,
        PartialTag = 6,
        AutoClose = 7,
        CData = 8,
        PartialText = 9,
        PseudoStartTag = 10,
        Eof = 11,
    }
}
