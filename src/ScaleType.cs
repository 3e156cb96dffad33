/*
 * Protocol ids. AutoSelectType probes values 1 through DB2 in numeric order, so the values must
 * stay contiguous and DB2 must stay last.
 */
using System.Runtime.InteropServices;

namespace CyvoFen
{
    /// <summary>
    /// Scale protocol type.
    /// </summary>
    [Guid("4B26302A-2FB1-4DE3-8068-62A9AC68D38E")]
    [ComVisible(true)]
    public enum ScaleType
    {
        Auto = 0,
        CI_UNIVERSAL = 1,
        DB2_NEW = 2,
        ADH15 = 3,
        MWP = 4,
        DB2 = 5
    }
}
