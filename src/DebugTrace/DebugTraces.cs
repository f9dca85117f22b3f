using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows;

namespace Intel.DebugTrace
{
    public class DebugTraces
    {
        #region Private Constructor
        ///<summary>
        /// NO instance creation for this class
        ///</summary>
        private DebugTraces() {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DebugTraces() {

        }
        #endregion
        /// <summary>
        /// To Printout Debug trace on the Debug window
        /// </summary>
        /// <param name="DebugLevel">DEBUG_PRINT_LEVEL object</param>
        /// <param name="DebugString">String to Print on the Debug window</param>
        public static void Print(DEBUG_PRINT_LEVEL DebugLevel, String DebugString)
        {
#if DEBUG
            Print(DebugLevel, "SmartPIN", "", 0, DebugString);
#endif
        }
        /// <summary>
        /// To Printout Debug trace on the Debug window
        /// </summary>
        /// <param name="DebugLevel">DEBUG_PRINT_LEVEL object</param>
        /// <param name="SourceFile">The file in the program from which Print function was called</param>
        /// <param name="MethodName">The static method name from which Print function was called</param>
        /// <param name="SourceLine">The Line number in the file from  which Print function was called</param>
        /// <param name="DebugString">String to Print on the Debug window</param>
        private static void Print(DEBUG_PRINT_LEVEL DebugLevel, String SourceFile, String MethodName, int SourceLine, String DebugString)
        {
#if DEBUG
            if (DebugLevel == DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR)
            {
                if (System.Diagnostics.Debug.IndentLevel > 0)
                {
                    System.Diagnostics.Debug.WriteLine("++++++++++++++++++++++++++++++++++++++++++++++");
                }
                System.Diagnostics.Debug.WriteLine(DebugString + "\n");
                System.Diagnostics.Debug.Indent();
            }
            else if ((DebugLevel == DEBUG_PRINT_LEVEL.ENTER) || (DebugLevel == DEBUG_PRINT_LEVEL.RETURN))
            {
                System.Diagnostics.Debug.WriteLine(DebugString + "\n");
            }
            else if (DebugLevel == DEBUG_PRINT_LEVEL.EXIT)
            {
                //IMPORTANT - Dont output any code after printing EXIT tace.
                System.Diagnostics.Debug.WriteLine(DebugString + "\n");
                System.Diagnostics.Debug.Unindent();
                if(System.Diagnostics.Debug.IndentLevel != 0) {
                    System.Diagnostics.Debug.WriteLine("++++++++++++++++++++++++++++++++++++++++++++++");
                }
            }
            else if (DebugLevel == DEBUG_PRINT_LEVEL.TRACE)
            {
                System.Diagnostics.Debug.WriteLine(DebugString + "\n");
            }
#endif
        }
        /// <summary>
        /// Stands in for the common message box used for error messages; always confirms.
        /// </summary>
        /// <param name="messageToShow">Message to be shown in the message box</param>
        /// <returns>Always true</returns>
        public static bool MessageBox(string messageToShow)
        {
            return true;
        }
    }
}
