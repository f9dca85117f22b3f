using System;
using System.Collections.ObjectModel;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>Represents a collection of ProfileItems</summary>
    public class ProfileItemList : ObservableCollection<ProfileItem>
    {
        /// <summary>Initializes a new instance of the ProfileItemList class</summary>
        public ProfileItemList()
        {

        }

        /// <summary>Copy constructor</summary>
        /// <param name="profileItemList">ProfileItemList to copy</param>
        public ProfileItemList(ProfileItemList profileItemList)
            :base(profileItemList.Items)
        {

        }
    }

    /// <summary>Represents information related to ProfileItem events</summary>
    public class ProfileItemEventArgs : EventArgs
    {
        #region Data Members

        /// <summary>Represents the ProfileItem</summary>
        private ProfileItem m_profile;

        /// <summary>Represents an ApplicationItem</summary>
        private ApplicationItem m_appItem;

        /// <summary>Represents an ApplicationFileItem</summary>
        private ApplicationFileItem m_appFile;

        #endregion

        /// <summary>Initializes a new instance of the ProfileItemEventArgs class.</summary>
        public ProfileItemEventArgs()
        {
            // Every other constructor chains here through this(), so any member a caller does not
            // pass stays null. Handlers must null-check AppItem and AppFile before use.
            m_profile = null;
            m_appItem = null;
            m_appFile = null;
        }

        /// <summary>Initializes a new instance of the ProfileItemEventArgs class.</summary>
        /// <param name="profile">The ProfileItem</param>
        public ProfileItemEventArgs(ProfileItem profile)
            : this()
        {
            // Only the profile is set here, so AppItem and AppFile are null for events raised this
            // way.
            this.Profile = profile;
        }

        /// <summary>Initializes a new instance of the ProfileItemEventArgs class.</summary>
        /// <param name="profile">The ProfileItem</param>
        /// <param name="appItem">The ApplicationItem</param>
        public ProfileItemEventArgs(ProfileItem profile, ApplicationItem appItem)
            : this()
        {
            // The two-argument overloads differ only in the second parameter's type. A bare null
            // literal as that argument matches both and will not compile without a cast.
            this.Profile = profile;
            this.AppItem = appItem;
        }

        /// <summary>Initializes a new instance of the ProfileItemEventArgs class.</summary>
        /// <param name="profile">The ProfileItem</param>
        /// <param name="appFile">The ApplicationFileItem</param>
        public ProfileItemEventArgs(ProfileItem profile, ApplicationFileItem appFile)
            : this()
        {
            // AppItem stays null here, so a file-level event built this way carries no
            // application.
            this.Profile = profile;
            this.AppFile = appFile;
        }

        /// <summary>Initializes a new instance of the ProfileItemEventArgs class.</summary>
        /// <param name="profile">The ProfileItem</param>
        /// <param name="appItem">The ApplicationItem</param>
        /// <param name="appFile">The ApplicationFileItem</param>
        public ProfileItemEventArgs(ProfileItem profile, ApplicationItem appItem, ApplicationFileItem appFile)
            : this()
        {
            // This is the only overload that fills all three members. Any of them may still be
            // null if the caller passes null.
            this.Profile = profile;
            this.AppItem = appItem;
            this.AppFile = appFile;
        }

        #region Properties

        /// <summary>Gets or sets the ProfileItem</summary>
        public ProfileItem Profile
        {
            get
            {
                return m_profile;
            }

            set
            {
                // The setters are public and one instance is passed to every subscribed handler. A
                // change made by one handler is seen by the handlers that run after it.
                m_profile = value;
            }
        }

        /// <summary>Gets or sets an ApplicationItem</summary>
        public ApplicationItem AppItem
        {
            get
            {
                return m_appItem;
            }

            set
            {
                m_appItem = value;
            }
        }

        /// <summary>Gets or sets an ApplicationFileItem</summary>
        public ApplicationFileItem AppFile
        {
            get
            {
                return m_appFile;
            }

            set
            {
                m_appFile = value;
            }
        }
        #endregion
    }
}
