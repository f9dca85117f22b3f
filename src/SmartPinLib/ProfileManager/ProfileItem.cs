#region File Header
/*
 FILENAME:       ProfileItem.cs

 PURPOSE:        The profile: holds the application items and lets them share the files they pin

*/
#endregion File Header

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Serialization;

using Intel.SmartPin.ErrorCodes;
using DebugTraces = Intel.DebugTrace.DebugTraces;
using DEBUG_PRINT_LEVEL = Intel.DebugTrace.DEBUG_PRINT_LEVEL;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>
    /// Holds the application items of a profile and hands each of them IsFilePinned and
    /// SafeToUnpinFile, however it joins the profile (AddAppItem, Applications, XML), so a file
    /// held by several items is pinned once and unpinned by the last of them.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ProfileItem : INotifyPropertyChanged
    {
        #region Private Members
        private string m_name;
        private ApplicationItemList m_applications;
        private object m_thisLock;
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless constructor, also used by XmlSerializer.
        /// </summary>
        public ProfileItem()
        {
            m_thisLock = new object();
            Applications = new ApplicationItemList();
        }
        #endregion

        #region Named Properties
        /// <summary>
        /// Profile name.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                lock (m_thisLock)
                {
                    m_name = value;
                }
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The application items of this profile. Every item added to the list receives the
        /// profile's callbacks; a removed one loses them.
        /// </summary>
        [XmlArray]
        public ApplicationItemList Applications
        {
            get { return m_applications; }
            set
            {
                lock (m_thisLock)
                {
                    if (m_applications != null)
                    {
                        m_applications.CollectionChanged -= Applications_CollectionChanged;
                    }
                    m_applications = value;
                    m_applications.CollectionChanged += Applications_CollectionChanged;
                }
                foreach (ApplicationItem appItem in m_applications)
                {
                    SetCallbacks(appItem, true);
                }
                OnPropertyChanged("Applications");
            }
        }
        #endregion

        #region Event handler definitions
        /// <summary>
        /// When the enabled application items have been pinned.
        /// </summary>
        [field: NonSerialized]
        public event ProfileItem_OnPinEventDelegate OnPinEvent;

        /// <summary>
        /// When the enabled application items have been unpinned.
        /// </summary>
        [field: NonSerialized]
        public event ProfileItem_OnUnpinEventDelegate OnUnpinEvent;

        /// <summary>
        /// When Update has pinned again the files that needed it.
        /// </summary>
        [field: NonSerialized]
        public event ProfileItem_OnUpdateCompleteEventDelegate OnUpdateCompleteEvent;

        /// <summary>
        /// When AddAppItem has added an application item.
        /// </summary>
        [field: NonSerialized]
        public event ProfileItem_OnAddAppItemEventDelegate OnAddAppItemEvent;

        /// <summary>
        /// When RemoveAppItem has removed an application item.
        /// </summary>
        [field: NonSerialized]
        public event ProfileItem_OnRemoveAppItemEventDelegate OnRemoveAppItemEvent;
        #endregion

        #region Methods
        /// <summary>
        /// Add an application item to the profile.
        /// </summary>
        /// <returns>Status_Success, Status_Error_NameIsInUse, or Status_Error_WrongInputParameters for null.</returns>
        public SmartPinError AddAppItem(ApplicationItem appItem)
        {
            if (appItem == null)
            {
                return SmartPinError.Status_Error_WrongInputParameters;
            }

            foreach (ApplicationItem item in Applications)
            {
                if (string.Compare(item.Name, appItem.Name, true) == 0)
                {
                    return SmartPinError.Status_Error_NameIsInUse;
                }
            }

            Applications.Add(appItem);

            ProfileItem_OnAddAppItemEventDelegate handlers = OnAddAppItemEvent;
            if (handlers != null)
            {
                handlers(this, new ProfileItemEventArgs(this, appItem));
            }
            return SmartPinError.Status_Success;
        }

        /// <summary>
        /// Unpin an application item and remove it from the profile.
        /// </summary>
        /// <returns>Status_Success, or Status_Error_WrongInputParameters when it is not in the profile.</returns>
        public SmartPinError RemoveAppItem(ApplicationItem appItem)
        {
            int index = (appItem == null) ? -1 : Applications.IndexOf(appItem);
            if (index == -1)
            {
                return SmartPinError.Status_Error_WrongInputParameters;
            }

            // The item held is unpinned while still in the profile, so SafeToUnpinFile sees the
            // other holders.
            appItem = Applications[index];
            appItem.Unpin();
            Applications.RemoveAt(index);

            ProfileItem_OnRemoveAppItemEventDelegate handlers = OnRemoveAppItemEvent;
            if (handlers != null)
            {
                handlers(this, new ProfileItemEventArgs(this, appItem));
            }
            return SmartPinError.Status_Success;
        }

        /// <summary>
        /// Pin the enabled application items.
        /// </summary>
        /// <exception cref="ProfileItemPinException">Carries the items that failed.</exception>
        public void Pin()
        {
            ApplicationItemList failedItems = PinEnabledItems(true);

            ProfileItem_OnPinEventDelegate handlers = OnPinEvent;
            if (handlers != null)
            {
                handlers(this, new ProfileItemEventArgs(this));
            }

            if (failedItems.Count != 0)
            {
                throw new ProfileItemPinException("Error while attempting to pin the profile.", Name, failedItems);
            }
        }

        /// <summary>
        /// Unpin the enabled application items.
        /// </summary>
        /// <exception cref="ProfileItemUnpinException">Carries the items that failed.</exception>
        public void Unpin()
        {
            ApplicationItemList failedItems = PinEnabledItems(false);

            ProfileItem_OnUnpinEventDelegate handlers = OnUnpinEvent;
            if (handlers != null)
            {
                handlers(this, new ProfileItemEventArgs(this));
            }

            if (failedItems.Count != 0)
            {
                throw new ProfileItemUnpinException("Error while attempting to unpin the profile.", Name, failedItems);
            }
        }

        /// <summary>
        /// Pin again the files of the enabled application items whose runs on the disk changed, and
        /// drop the files that are gone.
        /// </summary>
        public void Update()
        {
            ApplicationItemList appItems = new ApplicationItemList();
            foreach (ApplicationItem appItem in Applications)
            {
                if (appItem.Enabled)
                {
                    appItems.Add(appItem);
                }
            }

            ApplicationFileItemList appFiles;
            // The files that changed release their old ranges while every item still holds its
            // LBAData, so a shared file leaves the cache only once.
            foreach (ApplicationItem appItem in appItems)
            {
                appItem.NeedsUpdate(out appFiles);
                foreach (ApplicationFileItem appFile in appFiles)
                {
                    try
                    {
                        appFile.Unpin();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                                string.Format("[ProfileItem.Update] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
                    }
                }
            }

            // Validate disables the files that are gone and drops every file's LBAData, so each
            // enabled file then needs pinning again; a shared one reaches the device once.
            foreach (ApplicationItem appItem in appItems)
            {
                appItem.Validate(out appFiles);
            }

            foreach (ApplicationItem appItem in appItems)
            {
                appItem.NeedsUpdate(out appFiles);
                foreach (ApplicationFileItem appFile in appFiles)
                {
                    try
                    {
                        appFile.Pin();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                                string.Format("[ProfileItem.Update] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
                    }
                }
            }

            ProfileItem_OnUpdateCompleteEventDelegate handlers = OnUpdateCompleteEvent;
            if (handlers != null)
            {
                handlers(this, new ProfileItemEventArgs(this));
            }
        }

        /// <summary>
        /// A ProfileItemIsFilePinnedDelegate: a file that holds LBAData itself is pinned, and its
        /// own LBAData is returned with no holder counted. Otherwise, when another application
        /// item already has the same file pinned, counts one more holder of it and returns its
        /// LBAData, so the device is not asked again.
        /// </summary>
        /// <returns>The file's own LBAData, else that of the other pinned file, or null.</returns>
        public byte[] IsFilePinned(ApplicationFileItem appFile)
        {
            if (appFile.LBAData != null)
            {
                return appFile.LBAData;
            }

            foreach (ApplicationItem appItem in new ApplicationItemList(Applications))
            {
                ApplicationFileItem pinnedFile = appItem.GetPinnedFile(appFile);
                if ((pinnedFile != null) && !object.ReferenceEquals(pinnedFile, appFile))
                {
                    appItem.UpdateFileRefCount(pinnedFile, pinnedFile.RefCount + 1);
                    return pinnedFile.LBAData;
                }
            }

            return null;
        }

        /// <summary>
        /// A ProfileItemSafeToUnpinFileDelegate: false while another application item still has
        /// the same file pinned. Paths are compared directly, because a file being unpinned may
        /// just have been disabled and so no longer equal the enabled copies.
        /// </summary>
        public bool SafeToUnpinFile(ApplicationFileItem appFile)
        {
            foreach (ApplicationItem appItem in new ApplicationItemList(Applications))
            {
                foreach (ApplicationFileItem file in new ApplicationFileItemList(appItem.Files))
                {
                    if (!object.ReferenceEquals(file, appFile) && (file.LBAData != null) &&
                        (string.Compare(file.Path, appFile.Path, true) == 0))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Pins, or unpins, each enabled application item.
        /// </summary>
        /// <param name="pin">True to pin, false to unpin.</param>
        /// <returns>The items that did not succeed.</returns>
        private ApplicationItemList PinEnabledItems(bool pin)
        {
            ApplicationItemList failedItems = new ApplicationItemList();

            foreach (ApplicationItem appItem in new ApplicationItemList(Applications))
            {
                if (appItem.Enabled && ((pin ? appItem.Pin() : appItem.Unpin()) != SmartPinError.Status_Success))
                {
                    failedItems.Add(appItem);
                }
            }

            return failedItems;
        }

        private void Applications_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ApplicationItem appItem in e.OldItems)
                {
                    SetCallbacks(appItem, false);
                }
            }

            if (e.NewItems != null)
            {
                foreach (ApplicationItem appItem in e.NewItems)
                {
                    SetCallbacks(appItem, true);
                }
            }
        }

        /// <summary>
        /// Hands the profile's callbacks to the item, which passes them on to its files, or takes
        /// them back.
        /// </summary>
        private void SetCallbacks(ApplicationItem appItem, bool set)
        {
            appItem.IsFilePinnedCallback = set ? new ProfileItemIsFilePinnedDelegate(IsFilePinned) : null;
            appItem.SafeToUnpinCallback = set ? new ProfileItemSafeToUnpinFileDelegate(SafeToUnpinFile) : null;
        }
        #endregion

        #region INotifyPropertyChanged Members
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }

    /// <summary>Represents information related to ProfileManager errors</summary>
    public class ProfileManagerErrorEventArgs : EventArgs
    {
        #region Data Members

        /// <summary>Represents the error code</summary>
        private SmartPinError m_errorCode;
        #endregion

        /// <summary>Initializes a new instance of the ProfileManagerErrorEventArgs class.</summary>
        public ProfileManagerErrorEventArgs()
        {

        }

        /// <summary>Initializes a new instance of the ProfileManagerErrorEventArgs class.</summary>
        /// <param name="errorCode">The error code</param>
        public ProfileManagerErrorEventArgs(SmartPinError errorCode)
        {
            this.ErrorCode = errorCode;
        }

        #region Properties

        /// <summary>Gets or sets the error code</summary>
        public SmartPinError ErrorCode
        {
            get
            {
                return m_errorCode;
            }

            set
            {
                m_errorCode = value;
            }
        }
        #endregion
    }
}
