/// <summary>
/// Numbered state and format codes for text parsing and timestamps, each pinned to int values;
/// TextStates is declared outside the namespace.
/// </summary>
public enum TextStates : int
{
    NORMAL,
    BREAK,
    CARRIAGE,
    CARRIAGEBREAK,
    NEWLINE,
    LEAD
};

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public enum TextParserStates : int
    {
        NORMAL = 0,
        TAGBEGIN = 1,
        TAGATTRIBUTE = 2,
        TAGEND = 3,
        OPENTAGBEGIN = 4,
        CLOSETAGBEGIN = 5,
        IMAGETAG = 6,
        SRCATTRIBUTE = 7,
        WIDTHATTRIBUTE = 8,
        HEIGHTATTRIBUTE = 9,
        UNWANTEDOPEN = 10,
        SRCURL = 11,
        SPANTAG = 12,
        STYLEATTRIBUTE = 13
    };

    public enum TimestampFormat : int
    {
        /// <summary>
        /// -1 keeps "unknown" apart from the 0-based codes of the known formats.
        /// </summary>
        Unknown = -1,
        F4 = 0,
        Descript = 1,
        SRT = 2
    }
}
