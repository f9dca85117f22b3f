#region File Header
/*
 FILENAME:       LoggingTypes.cs

 PURPOSE:        Enum defines the type of the logger 

 FUNCTIONS:      There are no class member functions in this class

*/
#endregion File Header

using System;

namespace Intel.SmartPin
{
    /// <summary>
    /// Enumerate an opportunity to point where the traces should be stored (to an application's log file or to the Event Log).
    /// </summary>
    public enum LoggingTypes
    {
        /// <summary>
        /// An enum element indicates that traces for the class should only be stored in the log file.
        /// </summary>
        toFile,

        /// <summary>
        /// An enum element indicates that trace for the class should only be stored in the Event Log.
        /// </summary>
        toEventLog
    }
}
