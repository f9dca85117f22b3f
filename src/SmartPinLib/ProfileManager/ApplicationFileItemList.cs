using System;
using System.Collections.ObjectModel;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>Represents a collection of ApplicationFileItem items</summary>
    public class ApplicationFileItemList : ObservableCollection<ApplicationFileItem>
    {
        /// <summary>Initializes a new instance of the ApplicationFileItemList class.</summary>
        public ApplicationFileItemList()
        {

        }

        /// <summary>Copy constructor</summary>
        /// <param name="applicationFileItemList">ApplicationFileItemList to copy</param>
        public ApplicationFileItemList(ApplicationFileItemList applicationFileItemList)
            :base(applicationFileItemList.Items)
        {

        }

    }

    /// <summary>Represents information related to ApplicationFileItem events</summary>
    public class ApplicationFileItemEventArgs : EventArgs
    {
        #region Data Members

        /// <summary>Represents an ApplicationFileItem</summary>
        private ApplicationFileItem m_appFile;
        #endregion

        /// <summary>Initializes a new instance of the ApplicationFileItemEventArgs class.</summary>
        public ApplicationFileItemEventArgs()
        {

        }

        /// <summary>Initializes a new instance of the ApplicationFileItemEventArgs class.</summary>
        public ApplicationFileItemEventArgs(ApplicationFileItem appFile)
        {
            // The parameterless overload leaves AppFile null, so handlers must check for null
            // before using it.
            this.AppFile = appFile;
        }

        #region Properties

        /// <summary>Gets or sets an ApplicationFileItem</summary>
        public ApplicationFileItem AppFile
        {
            get
            {
                return m_appFile;
            }

            set
            {
                // The setter is public and one instance is shared by every handler of an event. A
                // handler that replaces AppFile changes what later handlers and the raiser see.
                m_appFile = value;
            }
        }
        #endregion
    }
}
