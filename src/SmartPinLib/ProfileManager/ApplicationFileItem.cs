/*
 * Models one file in a pin profile and moves it between unpinned and pinned states, with exception
 * types that carry the failing path, name or error code. Setting Path derives Name, Type and
 * ActualSize from the file system. Pin checks that the file exists, sits on the boot drive and
 * fits in free cache space. It then either adopts extents that IsFilePinnedCallback reports or
 * calls SmartPinClass.PinFileToCache, and stores the returned bytes in LBAData. Unpin releases
 * those extents through DefragUtils when SafeToUnpinCallback agrees, then clears LBAData and
 * RefCount. A static named mutex serialises every Pin and Unpin call across instances.
 */
using Intel.DebugTrace;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

using Intel.SmartPin;
using Intel.SmartPin.ErrorCodes;


namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>
    /// Thrown with a profile-level context: the profile Name and its ApplicationItemList, rather
    /// than a single file path.
    /// </summary>
    public class ProfileItemPinException : Exception
    {
        // Fields
        private string m_name;
        private ApplicationItemList m_appItems;


        public ProfileItemPinException()
        {
        }// ctor

        public ProfileItemPinException(string message)
            : base(message)
        {
        } // ctor

        public ProfileItemPinException(string message, Exception innerException)
            : base(message, innerException)
        {
        } // ctor

        protected ProfileItemPinException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        } // ctor

        /// <summary>
        /// Sets the context through the public properties, so either value can also be replaced
        /// after construction.
        /// </summary>
        public ProfileItemPinException(string message, string name, ApplicationItemList appItems)
            : base(message)
        {
            Name = name;
            AppItems = appItems;
        } // ctor

        public ProfileItemPinException(string message, string name, ApplicationItemList appItems, Exception innerException)
            : base(message, innerException)
        {
            Name = name;
            AppItems = appItems;
        } // ctor

        // Properties
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        } // Name

        public ApplicationItemList AppItems
        {
            get { return m_appItems; }
            set { m_appItems = value; }
        } // AppItems

    } // class ProfileItemPinException

    /// <summary>
    /// Mirror of ProfileItemPinException for unpin failures, carrying the same Name and AppItems
    /// context.
    /// </summary>
    public class ProfileItemUnpinException : Exception
    {
        // Fields
        private string m_name;
        private ApplicationItemList m_appItems;


        public ProfileItemUnpinException()
        {
        } // ctor

        public ProfileItemUnpinException(string message)
            : base(message)
        {
        } // ctor

        public ProfileItemUnpinException(string message, Exception innerException)
            : base(message, innerException)
        {
        } // ctor

        protected ProfileItemUnpinException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        } // ctor

        public ProfileItemUnpinException(string message, string name, ApplicationItemList appItems)
            : base(message)
        {
            Name = name;
            AppItems = appItems;
        } // ctor

        public ProfileItemUnpinException(string message, string name, ApplicationItemList appItems, Exception innerException)
            : base(message, innerException)
        {
            Name = name;
            AppItems = appItems;
        } // ctor

        // Properties
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        } // Name

        public ApplicationItemList AppItems
        {
            get { return m_appItems; }
            set { m_appItems = value; }
        } // AppItems

    } // class ProfileItemUnpinException


    /// <summary>
    /// XML-serialisable record of one profile file. Path, ActualSize, LBAData, Enabled and RefCount
    /// are persisted. Name, Type and both callbacks are marked XmlIgnore, so after loading, Name
    /// and Type come back only through the Path setter, and the callbacks must be attached again
    /// before Pin or Unpin is used.
    /// </summary>
    [Serializable]
    [XmlRoot]
    public class ApplicationFileItem : INotifyPropertyChanged
    {
        // Static Fields
        private static Mutex m_appFileItemMutex = new Mutex(false/*initiallyOwned*/, "AppFileItemMutex");
        
        // Private Fields
        private string m_path;
        /// <summary>
        /// Taken from the file name when Path is set; not guarded by m_thisLock.
        /// </summary>
        private string m_name;
        /// <summary>
        /// Size in bytes used for the free-cache check in Pin; 0 when the Path setter hit an
        /// exception.
        /// </summary>
        private UInt64 m_actualSize;
        private string m_type;
        private bool m_enabled;
        /// <summary>
        /// Extent bytes for a pinned file, or null when unpinned. Pin, Unpin and NeedsUpdate all
        /// read null as "not pinned".
        /// </summary>
        private byte[] m_lbadata;
        /// <summary>
        /// Cleared to 0 whenever Unpin clears LBAData; any value above 0 makes Pin return without
        /// pinning.
        /// </summary>
        private UInt32 m_refCount;
        private ApplicationFileItem_OnEnabledChangedEventDelegate m_enabledChangedEventHandlers;
        private ApplicationFileItem_OnPinEventDelegate m_pinnedEventHandlers;
        private ApplicationFileItem_OnUnpinEventDelegate m_unpinnedEventHandlers;
        /// <summary>
        /// Invoked by Pin with no null check, so it must be set before Pin is called; a non-null
        /// result is adopted as the file's extents.
        /// </summary>
        private ProfileItemIsFilePinnedDelegate m_isFilePinnedCallback;
        /// <summary>
        /// Consulted by Unpin; when it is null or returns false, the extents are not released, but
        /// the item is still marked unpinned.
        /// </summary>
        private ProfileItemSafeToUnpinFileDelegate m_safeToUnpinCallback;

        /// <summary>
        /// Per-instance lock that guards writes to the backing fields and the handler lists; change
        /// notifications are raised after it is released.
        /// </summary>
        private Object m_thisLock;
        private PropertyChangedEventHandler m_propChanged;


        public ApplicationFileItem()
        {
            // Items start enabled and unpinned, and each new item gets its own lock object before
            // any property is assigned.
            m_enabled = true;
            m_lbadata = null;
            m_refCount = 0;

            m_thisLock = new Object();
        } // ctor

        /// <summary>
        /// Chains to the default constructor first so m_thisLock exists before the Path setter
        /// takes it.
        /// </summary>
        public ApplicationFileItem(string path)
            : this()
        {
            Path = path;
        } // ctor

        /// <summary>
        /// Path is copied while LBAData is still null, so the Path setter takes ActualSize from the
        /// file on disk. LBAData and RefCount are copied afterwards; Name and Type come from the
        /// Path setter.
        /// </summary>
        public ApplicationFileItem(ApplicationFileItem applicationFile)
            : this()
        {
            Path = applicationFile.Path;
            Enabled = applicationFile.Enabled;
            LBAData = applicationFile.LBAData;
            RefCount = applicationFile.RefCount;
        } // ctor


        // Properties
        public UInt64 ActualSize
        {
            get { return m_actualSize; }
            // DisplaySize and DisplaySizeUnits are notified too because listeners derive them from
            // ActualSize.
            set
            {
                lock (m_thisLock)
                {
                    m_actualSize = value;
                }
                OnPropertyChanged("ActualSize");
                OnPropertyChanged("DisplaySize");
                OnPropertyChanged("DisplaySizeUnits");
            } // set
        } // ActualSize

        /// <summary>
        /// Serialised as a hex string in XML so the raw extent bytes survive a save and load.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] LBAData
        {
            get { return m_lbadata; }
            set
            {
                lock (m_thisLock)
                {
                    m_lbadata = value;
                }
                OnPropertyChanged("LBAData");
            } // set
        } // LBAData

        public string Path
        {
            get { return m_path; }
            set
            {
                // Validation runs before the field is touched, so a rejected value leaves the
                // previous path in place.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The path cannot be null or an empty string.");
                } // if

                // Reserved system files are refused, as is any path whose file-name check throws,
                // because IsInvalidFile returns true on an exception.
                if (IsInvalidFile(value))
                {
                    throw new ArgumentException("The path cannot be to an invalid file.");
                } // if

                lock (m_thisLock)
                {
                    m_path = value;
                }
                OnPropertyChanged("Path");

                try
                {
                    // When the file exists, Name and Type come from FileInfo. ActualSize is
                    // replaced by the on-disk length when it is still 0 or when no extents are
                    // stored. A pinned item keeps its stored size even if the file has since
                    // changed.
                    if (System.IO.File.Exists(m_path))
                    {
                        FileInfo fileInfo = new FileInfo(m_path);
                        Name = fileInfo.Name;

                        // Equal sizes rewrite the same value, which still raises the ActualSize,
                        // DisplaySize and DisplaySizeUnits notifications.
                        if (Convert.ToUInt64(fileInfo.Length) == ActualSize)
                        {
                            ActualSize = Convert.ToUInt64(fileInfo.Length);
                        } // if
                        else
                        {
                            if (ActualSize == 0) ActualSize = Convert.ToUInt64(fileInfo.Length);
                            if (LBAData == null) ActualSize = Convert.ToUInt64(fileInfo.Length);
                        } // else
                        
                        Type = fileInfo.Extension;
                       
                    } // if
                    else
                    {
                        // With no file and no extents, reading FileInfo.Length throws
                        // FileNotFoundException, so control passes to the catch, which sets Name
                        // and Type from the path string and ActualSize to 0.
                        if (LBAData == null)
                        {
                            FileInfo fileInfo = new FileInfo(m_path);
                            Name = fileInfo.Name;

                            if (Convert.ToUInt64(fileInfo.Length) != ActualSize)
                                ActualSize = Convert.ToUInt64(fileInfo.Length);
                        } // if
                        // An item that is missing on disk but still holds extents keeps its stored
                        // ActualSize and gets Name and Type from the path string alone.
                        Name = System.IO.Path.GetFileName(m_path);
                        Type = System.IO.Path.GetExtension(m_path);
                    } // else
                } // try
                catch (Exception ex)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, String.Format("[ApplicationFileItem.Path] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
                    // On any failure the item still gets a usable Name and Type, and size 0 means
                    // the free-space check in Pin always passes for it.
                    Name = System.IO.Path.GetFileName(m_path);
                    ActualSize = 0;
                    Type = System.IO.Path.GetExtension(m_path);
                } // catch
            } // set
        } // Path

        [XmlIgnore]
        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                OnPropertyChanged("Name");
            } // set
        } // Name

        /// <summary>
        /// A property used by Microsoft UI Automation. Should not be used for normal operation.
        /// </summary>
        public string AutomationName
        {
            get
            {
                return Name;
            } // get
            // The setter discards its value, so whatever is written here, for example by
            // XmlSerializer on load, leaves Name unchanged.
            set { /* do nothing, value is read-only */ } // set
        } // AutomationName

        [XmlIgnore]
        public string Type
        {
            get { return m_type; }
            set
            {
                m_type = value;
                OnPropertyChanged("Type");
            } // set
        } // Type

        public bool Enabled
        {
            get { return m_enabled; }
            set
            {
                // Returning on an unchanged value means listeners and OnEnabledChangedEvent fire
                // only on a real transition.
                if (m_enabled == value) return; // there's no change

                lock (m_thisLock)
                {
                    m_enabled = value;
                }
                OnPropertyChanged("Enabled");

                if (m_enabledChangedEventHandlers != null)
                {
                    ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                    // Handlers are called one at a time in subscription order; an exception from
                    // one handler stops the rest and propagates out of the setter.
                    foreach (ApplicationFileItem_OnEnabledChangedEventDelegate eventHandler in m_enabledChangedEventHandlers.GetInvocationList())
                    {
                        eventHandler(this, args);
                    } // foreach
                } // if
            } // set
        } // Enabled

        public UInt32 RefCount
        {
            get { return m_refCount; }
            set
            {
                lock (m_thisLock)
                {
                    m_refCount = value;
                }
                OnPropertyChanged("RefCount");
            } // set
        } // RefCount

        [XmlIgnore]
        public bool Exists
        {
            // Queries the file system on every read, so the result can change between two reads
            // within one Pin call.
            get { return System.IO.File.Exists(m_path); }
        } // Exists


        // Events and Delegates
        public event ApplicationFileItem_OnEnabledChangedEventDelegate OnEnabledChangedEvent
        {
            // Custom add/remove accessors take m_thisLock so subscribing on one thread cannot lose
            // a handler added concurrently on another.
            add
            {
                lock (m_thisLock)
                {
                    m_enabledChangedEventHandlers += value;
                }
            } // add
            remove
            {
                lock (m_thisLock)
                {
                    m_enabledChangedEventHandlers -= value;
                }
            } // remove
        } // OnEnabledChangedEvent

        public event ApplicationFileItem_OnPinEventDelegate OnPinEvent
        {
            add
            {
                lock (m_thisLock)
                {
                    m_pinnedEventHandlers += value;
                }
            } // add
            remove
            {
                lock (m_thisLock)
                {
                    m_pinnedEventHandlers -= value;
                }
            } // remove
        } // OnPinEvent

        public event ApplicationFileItem_OnUnpinEventDelegate OnUnpinEvent
        {
            add
            {
                lock (m_thisLock)
                {
                    m_unpinnedEventHandlers += value;
                }
            } // add
            remove
            {
                lock (m_thisLock)
                {
                    m_unpinnedEventHandlers -= value;
                }
            } // remove
        } // OnUnpinEvent

        [XmlIgnore]
        public ProfileItemIsFilePinnedDelegate IsFilePinnedCallback
        {
            get { return m_isFilePinnedCallback; }
            set { m_isFilePinnedCallback = value; }
        } // IsFilePinnedCallback

        [XmlIgnore]
        public ProfileItemSafeToUnpinFileDelegate SafeToUnpinCallback
        {
            get { return m_safeToUnpinCallback; }
            set { m_safeToUnpinCallback = value; }
        } // SafeToUnpinCallback



        /// <summary>
        /// Runs the same existence, boot-drive and cache checks as Pin without calling the driver.
        /// It then always stores a single zero byte, which Unpin recognises and clears without
        /// releasing any extents. Its space check rejects a file equal in size to the free space,
        /// which Pin accepts.
        /// </summary>
        public void Pin_test()
        {
            // WaitOne has no timeout, so this blocks for as long as any other holder of the named
            // mutex keeps it.
            m_appFileItemMutex.WaitOne();
            Thread.BeginCriticalRegion();
            try
            {
                if (!Exists)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    // Writes the field directly, so neither PropertyChanged nor
                    // OnEnabledChangedEvent fires for this change.
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Unable to pin a non-existent file.");
                } // if

                // The drive is everything up to and including the first colon; for "C:\app\a.exe"
                // posColon is 1 and drive is "C:".
                int posColon = Path.IndexOf(":", 0);
                String drive = Path.Substring(0, posColon + 1);
                if (!SmartPinClass.GetBootDrive(drive))
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Unable to pin a non-boot drive file.");
                } // if

                UInt64 availableCacheSpace = 0;
                HWInterface.GetAppPinFreeSize(ref availableCacheSpace);

                if (ActualSize >= availableCacheSpace)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Not enough free cache space available to pin the file.");
                } // if


                byte[] nLBAData = null;
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[ApplicationFileItem.Pin] \"{0}\" pinned.", m_name));
                if (nLBAData == null)
                {
                    LBAData = new byte[1];
                } // if
                else
                {
                    LBAData = nLBAData;
                } // else
            } // try
            finally
            {
                Thread.EndCriticalRegion();
                m_appFileItemMutex.ReleaseMutex();
            } // finally
        } // Pin_test

        /// <summary>
        /// Same flow as Unpin up to the safety check. Stored bytes other than a single zero byte
        /// are never released or cleared; only the unpin event fires.
        /// </summary>
        public void Unpin_test()
        {
            m_appFileItemMutex.WaitOne();
            Thread.BeginCriticalRegion();

            try
            {
                if (LBAData == null)
                {
                    return;
                } // if

                if ((LBAData.Length == 1) && (LBAData[0] == 0))
                {
                    LBAData = null;
                    RefCount = 0;

                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[ApplicationFileItem.Unpin] \"{0}\" unpinned.", m_name));

                    if (m_unpinnedEventHandlers != null)
                    {
                        ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                        foreach (ApplicationFileItem_OnUnpinEventDelegate eventHandler in m_unpinnedEventHandlers.GetInvocationList())
                        {
                            eventHandler(this, args);
                        } // foreach
                    } // if
                    return;
                } // if

                if (m_unpinnedEventHandlers != null)
                {
                    ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                    foreach (ApplicationFileItem_OnUnpinEventDelegate eventHandler in m_unpinnedEventHandlers.GetInvocationList())
                    {
                        eventHandler(this, args);
                    } // foreach
                } // if
            } // try
            finally
            {
                Thread.EndCriticalRegion();
                m_appFileItemMutex.ReleaseMutex();
            } // finally
        } // Unpin_test

        /// <summary>
        /// Serialised with every other Pin and Unpin through the static mutex. BeginCriticalRegion
        /// tells the host that an abort here could leave shared state inconsistent. The finally
        /// releases both on every path, including the early return and thrown exceptions.
        /// </summary>
        public void Pin()
        {
            m_appFileItemMutex.WaitOne();
            Thread.BeginCriticalRegion();
            try
            {
                // If the file isn't enabled or is already pinned then just return.
                if (!Enabled || (RefCount > 0) || (LBAData != null))
                {
                    return;
                } // if

                if (!Exists)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    // Each failure disables the item through the field before throwing, so later
                    // Pin calls return at the Enabled check until something re-enables it.
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Unable to pin a non-existent file.");
                } // if

                int posColon = Path.IndexOf(":", 0);
                String drive = Path.Substring(0, posColon + 1);
                if (!SmartPinClass.GetBootDrive(drive))
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Unable to pin a non-boot drive file.");
                } // if

                UInt64 availableCacheSpace = 0;
                HWInterface.GetAppPinFreeSize(ref availableCacheSpace);

                // Only a strictly larger file is rejected: with ActualSize 100 and 100 bytes free,
                // the pin goes ahead.
                if (ActualSize > availableCacheSpace)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Unable to pin file \"{0}\".", Path));
                    m_enabled = false;
                    throw new ApplicationFileItemPinException("Not enough free cache space available to pin the file.");
                } // if

                // If the callback already knows extents for this file, they are stored as-is and
                // PinFileToCache is skipped; the pinned event still fires.
                LBAData = this.IsFilePinnedCallback(this);

                if (LBAData == null)
                {
                    byte[] lbaData = null;
                    uint arraySize = 0;
                    SmartPinError pinError = SmartPinClass.PinFileToCache(Path, ref lbaData, ref arraySize, true);

                    switch (pinError)
                    {
                        case SmartPinError.Status_Success:
                        // Status_Error_HandleEOF is handled exactly like success: the file is
                        // recorded as pinned with whatever bytes were returned.
                        case SmartPinError.Status_Error_HandleEOF:

                            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[ApplicationFileItem.Pin] \"{0}\" pinned.", m_name));
                            // A null result is stored as a single zero byte, so LBAData stays
                            // non-null, which blocks re-pinning, and Unpin knows there are no
                            // extents to release.
                            if (lbaData == null)
                            {
                                LBAData = new byte[1];
                            } // if
                            else
                            {
                                LBAData = lbaData;
                            } // else
                            break;

                        default:
                            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Pin] Error pinning file \"{0}\". Error Code {1}", Path, pinError));
                            m_enabled = false;
                            // The failing SmartPinError goes into the exception so callers can see
                            // which status stopped the pin.
                            throw new ApplicationFileItemPinException("Error while attempting to pin the file.", Path, pinError);
                    } // switch
                } // if

                // The pinned event is raised while the mutex is still held, so a handler that
                // calls Pin or Unpin from another thread will wait until this call returns.
                if (m_pinnedEventHandlers != null)
                {
                    ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                    foreach (ApplicationFileItem_OnPinEventDelegate eventHandler in m_pinnedEventHandlers.GetInvocationList())
                    {
                        eventHandler(this, args);
                    } // foreach
                } // if
            } // try
            finally
            {
                Thread.EndCriticalRegion();
                m_appFileItemMutex.ReleaseMutex();
            } // finally
        } // Pin

        /// <summary>
        /// Clears pinned state in one of three ways: no-op when nothing is stored, clear-only for
        /// the single-zero-byte marker, or a driver release of the stored extents. The last happens
        /// only when SafeToUnpinCallback approves it. Each path that clears LBAData also resets
        /// RefCount and raises OnUnpinEvent.
        /// </summary>
        public void Unpin()
        {
            m_appFileItemMutex.WaitOne();
            Thread.BeginCriticalRegion();
            try
            {
                if (LBAData == null)
                {
                    return;
                } // if

                // The single zero byte written by Pin or Pin_test holds no extents, so it is
                // cleared without any DefragUtils call.
                if ((LBAData.Length == 1) && (LBAData[0] == 0))
                {
                    LBAData = null;
                    RefCount = 0;

                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[ApplicationFileItem.Unpin] \"{0}\" unpinned.", m_name));

                    if (m_unpinnedEventHandlers != null)
                    {
                        ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                        foreach (ApplicationFileItem_OnUnpinEventDelegate eventHandler in m_unpinnedEventHandlers.GetInvocationList())
                        {
                            eventHandler(this, args);
                        } // foreach
                    } // if
                    return;
                } // if


                // Defaults to false, so an item with no SafeToUnpinCallback is marked unpinned
                // while its extents are left as they were.
                bool isSafeToUnpin = false;
                if (this.SafeToUnpinCallback != null)
                {
                    isSafeToUnpin = this.SafeToUnpinCallback(this);
                } // if
                // unpin the file
                
                if (isSafeToUnpin)
                {
                    // LBAData is decoded back into SmallExtent records, the same layout
                    // NeedsUpdate builds when it compares extents.
                    SmallExtent[] offsetArray = DefragUtils.ConvertByteArrayToSmallExtents(LBAData);
                    UInt32 unpinLBAArrayErrorCount = 0;
                    int errorCode = DefragUtils.UnPinLBAArray(offsetArray, ref unpinLBAArrayErrorCount); // check for errors

                    // Throwing here skips the reset below, so LBAData keeps its extents and a
                    // later Unpin can try the release again.
                    if (errorCode != 0)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING, String.Format("[ApplicationFileItem.Unpin] Error unpinning file \"{0}\". Error Code {1}", Path, errorCode));
                        throw new ApplicationFileItemUnpinException("Error while attempting to unpin the file.", Path, errorCode);
                    } // if
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO, String.Format("[ApplicationFileItem.Unpin] \"{0}\" unpinned.", m_name));
                } // if

                // Runs when the release succeeded or was skipped as unsafe, so callers always see
                // the item as unpinned afterwards.
                LBAData = null;
                RefCount = 0;

                if (m_unpinnedEventHandlers != null)
                {
                    ApplicationFileItemEventArgs args = new ApplicationFileItemEventArgs(this);
                    foreach (ApplicationFileItem_OnUnpinEventDelegate eventHandler in m_unpinnedEventHandlers.GetInvocationList())
                    {
                        eventHandler(this, args);
                    } // foreach
                } // if
            } // try
            finally
            {
                Thread.EndCriticalRegion();
                m_appFileItemMutex.ReleaseMutex();
            } // finally
        } // Unpin

        /// <summary>
        /// Returns false only for an enabled item whose file is missing; such an item is disabled
        /// through the property, which raises the enabled events. LBAData is cleared in every case,
        /// so the next Pin will pin again instead of returning early.
        /// </summary>
        public bool Validate()
        {
            bool result = true;

            if (Enabled && !System.IO.File.Exists(Path))
            {
                result = false;
                Enabled = false;
            } // if

            LBAData = null;
            return result;
        } // Validate

        /// <summary>
        /// Reports whether stored extents are stale: a disabled item never needs updating; a
        /// missing file, a not-found status or any exception does. Otherwise the file's current
        /// extents are rebuilt as bytes and compared with LBAData.
        /// </summary>
        public bool NeedsUpdate()
        {
            if (!Enabled)
            {
                return false;
            } // if

            if (!Exists)
            {
                return true;
            } // if

            try
            {
                IntPtr diskExtents = IntPtr.Zero;
                // The path is expanded before use here, unlike in Pin, so variables embedded in
                // Path are resolved for the extent lookup.
                FileData fileData = SmartPinClass.GetFileData(SmartPinClass.ExpandPathVariables(Path));
                SmartPinError getDiskExtentsError = DefragUtils.GetDiskExtents(fileData, ref diskExtents);

                if (getDiskExtentsError == SmartPinError.Status_Error_FileNotFound)
                {
                    return true;
                } // if

                int sizeOfArray = 0;
                SmallExtent[] newOffsetArray = DefragUtils.GetPhysicalAddressArray(fileData, diskExtents, ref sizeOfArray);
                // The extent array is pinned so its address stays fixed while Marshal.Copy reads
                // its raw bytes.
                System.Runtime.InteropServices.GCHandle pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(newOffsetArray, System.Runtime.InteropServices.GCHandleType.Pinned);
                IntPtr addressOfNewArray = pinnedArray.AddrOfPinnedObject();

                // The copy length is count times record size; with 3 extents the buffer holds 3 *
                // SmallExtentSize bytes.
                byte[] newByteArray = new byte[sizeOfArray * DefragUtils.SmallExtentSize];
                System.Runtime.InteropServices.Marshal.Copy(addressOfNewArray, newByteArray, 0, sizeOfArray * DefragUtils.SmallExtentSize);
                pinnedArray.Free();

                // Check if the disk extents are still the same
                bool isTheSame = DefragUtils.AreBuffersEqual(newByteArray, LBAData);
                // Any difference, including an unpinned item whose LBAData is null, is reported as
                // needing an update.
                return !isTheSame;
            } // try
            catch (Exception ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, String.Format("[ApplicationFileItem.NeedsUpdate] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
                return true;
            } // catch
        } // NeedsUpdate

        /// <summary>
        /// Returns null for a disabled item, an unpinned item, or stored bytes that do not convert
        /// into extents. Otherwise the stored bytes go through SmallExtent records and are
        /// converted into READYDRIVE_LBA_RANGE entries.
        /// </summary>
        public READYDRIVE_LBA_RANGE[] GetLBAData()
        {
            if (!Enabled || (LBAData == null))
            {
                return null;
            } // if

            SmallExtent[] offsetArray = DefragUtils.ConvertByteArrayToSmallExtents(LBAData);

            if (offsetArray == null)
            {
                return null;
            } // if

            READYDRIVE_LBA_RANGE[] rangeArray = DefragUtils.ConvertToReadyDriveRange(offsetArray);

            return rangeArray;
        } // GetLBAData

        #region Private Methods
        /// <summary>
        /// Matches only the file-name part, ignoring case, against a fixed list of names;
        /// "D:\data\PAGEFILE.SYS" yields "PAGEFILE.SYS" and is rejected. An exception while
        /// extracting the name also counts as invalid.
        /// </summary>
        private static bool IsInvalidFile(string filePath)
        {
            try
            {
                string[] invalidFileList = { "$MFT", "hiberfil.sys", "pagefile.sys" };
                string filename = System.IO.Path.GetFileName(filePath);

                foreach (string invalidFile in invalidFileList)
                {
                    if (String.Compare(filename, invalidFile, true/*ignoreCase*/) == 0)
                    {
                        return true;
                    } // if
                } // for

                return false;
            } // try
            catch (Exception ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, String.Format("[ApplicationFileItem.IsInvalidFile] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()));
                return true;
            } // catch
        } // IsInvalidFile
        #endregion

        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged
        {
            // MethodImplOptions.Synchronized on an instance accessor locks on this, not on
            // m_thisLock.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.m_propChanged += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.m_propChanged -= value;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Listeners run synchronously on the thread that changed the property. Read once, so a
            // listener removed on another thread after the check cannot leave a null to call.
            PropertyChangedEventHandler handler = m_propChanged;
            if (handler == null)
                return;

            handler(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Equality members
        /// <summary>
        /// Two items are equal when their paths match ignoring case and their Enabled flags agree;
        /// LBAData, RefCount and size play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            // standard implementation (from Richter's "CLR via C#")
            if (obj == null) return false;

            ApplicationFileItem afi = obj as ApplicationFileItem;
            if (afi == null) return false;

            return (String.Compare(m_path, afi.m_path, true/*ignoreCase*/) == 0 &&
                    m_enabled == afi.m_enabled);
        } // Equals()

        /// <summary>
        /// The hash changes whenever Path or Enabled changes, so an item should not be modified
        /// while it is a key in a hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            // XOR is a sufficient algorithm for this object (from Richter's "CLR via C#"). The path
            // is hashed ignoring case, as Equals compares it.
            return (StringComparer.CurrentCultureIgnoreCase.GetHashCode(m_path) ^ m_enabled.GetHashCode());
        } // GetHashCode()

        /// <summary>
        /// The operator repeats the Equals rule so that == and Equals give the same answer.
        /// ReferenceEquals makes two nulls equal and avoids recursing into this operator.
        /// </summary>
        public static bool operator ==(ApplicationFileItem item1, ApplicationFileItem item2)
        {
            // Check for self reference and null object references
            if (Object.ReferenceEquals(item1, item2))
            {
                return true;
            } // if
            // Casting to object keeps these null checks from calling this operator again.
            if (((object)item1 == null) || ((object)item2 == null))
            {
                return false;
            } // if

            return (String.Compare(item1.m_path, item2.m_path, true/*ignoreCase*/) == 0 &&
                    item1.m_enabled == item2.m_enabled);
        } // ==()

        public static bool operator !=(ApplicationFileItem item1, ApplicationFileItem item2)
        {
            return !(item1 == item2);
        } // !=()
        #endregion
    } // ApplicationFileItem

    #region Events
    /// <summary>
    /// Raised by Pin; FilePath and SystemErrorCode are set only by the constructors that take them,
    /// and the PinFileToCache failure path uses one of those.
    /// </summary>
    public class ApplicationFileItemPinException : Exception
    {
        // Fields
        private string m_filePath;
        /// <summary>
        /// Holds the status returned by SmartPinClass.PinFileToCache when that call fails.
        /// </summary>
        private SmartPinError m_sysErrCode;


        public ApplicationFileItemPinException()
        {
        } // ctor

        public ApplicationFileItemPinException(string message)
            : base(message)
        {
        } // ctor

        public ApplicationFileItemPinException(string message, Exception innerException)
            : base(message, innerException)
        {
        } // ctor

        protected ApplicationFileItemPinException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        } // ctor

        public ApplicationFileItemPinException(string message, string filePath, SmartPinError sysErrCode)
            : base(message)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        } // ctor

        public ApplicationFileItemPinException(string message, string filePath, SmartPinError sysErrCode, Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        } // ctor

        // Properties
        public string FilePath
        {
            get { return m_filePath; }
            set { m_filePath = value; }
        } // FilePath

        public SmartPinError SystemErrorCode
        {
            get { return m_sysErrCode; }
            set { m_sysErrCode = value; }
        } // SystemErrorCode

    } // class ApplicationFileItemPinException

    /// <summary>
    /// Raised by Unpin when DefragUtils.UnPinLBAArray returns a non-zero result. Unlike the pin
    /// variant, its SystemErrorCode is a plain int.
    /// </summary>
    public class ApplicationFileItemUnpinException : Exception
    {
        // Fields
        private string m_filePath;
        /// <summary>
        /// Holds the non-zero int returned by DefragUtils.UnPinLBAArray.
        /// </summary>
        private int m_sysErrCode;


        public ApplicationFileItemUnpinException()
        {
        } // ctor

        public ApplicationFileItemUnpinException(string message)
            : base(message)
        {
        } // ctor

        public ApplicationFileItemUnpinException(string message, Exception innerException)
            : base(message, innerException)
        {
        } // ctor

        protected ApplicationFileItemUnpinException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        } // ctor

        public ApplicationFileItemUnpinException(string message, string filePath, int sysErrCode)
            : base(message)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        } // ctor

        public ApplicationFileItemUnpinException(string message, string filePath, int sysErrCode, Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
            SystemErrorCode = sysErrCode;
        } // ctor

        // Properties
        public string FilePath
        {
            get { return m_filePath; }
            set { m_filePath = value; }
        } // FilePath

        public int SystemErrorCode
        {
            get { return m_sysErrCode; }
            set { m_sysErrCode = value; }
        } // SystemErrorCode

    } // class ApplicationFileItemUnpinException
    #endregion
} // Intel.SmartPinLib.ProfileManager
