#region File Header
/*
 FILENAME:   DebugTrace.cs
 PURPOSE:    Pinning Unpinning Interface (IPUI) tracing levels. 

*/
#endregion File Header


namespace Intel.DebugTrace
{
    /// <summary>
    /// Summary description for DebugPrintLevels.
    /// </summary>
    public enum DEBUG_PRINT_LEVEL
    {
        /// <summary>
        /// Each level is a separate bit, so levels can be combined with OR and tested with AND.
        /// </summary>
        DBG_LEVEL_INFO =                (1 << 0), //0x00000001
        DBG_LEVEL_WARNING =             (1 << 1), //0x00000002
        DBG_LEVEL_ERROR =               (1 << 2), //0x00000004
        DBG_LEVEL_ASSERT =              (1 << 3), //0x00000008
        ENTER =                         (1 << 4), //0x00000010
        RETURN =                        (1 << 5), //0x00000020
        EXIT =                          (1 << 6), //0x00000040
        TRACE =                         (1 << 7), //0x00000080
        /// <summary>
        /// The default is 0x08 | 0x02 = 0x0A, which is assert plus warning. Info and error are not
        /// included.
        /// </summary>
        DEBUG_TRACES_DEFAULT_PRINT_LEVEL = DBG_LEVEL_ASSERT | DBG_LEVEL_WARNING,   
    }
}
