/*
 * Holds one application or custom file set whose files are pinned and unpinned as a group, and
 * exposes its file list, total size, pinning progress and icon as change-notifying properties. Any
 * change to Files runs Files_CollectionChanged, which hooks each file's enabled, pin and unpin
 * events and, while the item is Enabled, starts a worker thread to pin or unpin those files. Pin,
 * Unpin and the pin and unpin workers hold m_appItemMutex so only one pass touches the files at a
 * time. Pin, the workers and the file scan poll m_exitThreadEvent so CancelAllOperations can stop
 * them between files. The counts of enabled and pinned files drive PinningProgress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

using System.Windows;
using System.Windows.Media.Imaging;

using System.Xml.Serialization;

using SmartPin = Intel.SmartPin;
using SmartPinError = Intel.SmartPin.ErrorCodes.SmartPinError;
using DebugTraces = Intel.DebugTrace.DebugTraces;
using DEBUG_PRINT_LEVEL = Intel.DebugTrace.DEBUG_PRINT_LEVEL;

namespace Intel.SmartPinLib.ProfileManager
{
    /// <summary>
    /// Marked for both XmlSerializer and binary serialization. Members marked XmlIgnore are not
    /// written to XML: the icon, Enabled, UnpinAttempt, progress and the callbacks. After an XML
    /// load, Enabled is therefore false, progress is 0 and the icon is rebuilt lazily from
    /// ApplicationPath.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ApplicationItem : INotifyPropertyChanged
    {
        #region Private Members
        private bool m_unpinattempt;
        private ApplicationItemType m_type;
        private string m_name;
        private string m_appPath;
        private string m_workingPath;
        /// <summary>
        /// Total size of the enabled files. AddFile, RemoveFile, Pin, the pin workers and the
        /// enabled-change handler keep it in step. Subtractions are checked against the current
        /// value first, so the unsigned total does not wrap below zero.
        /// </summary>
        private UInt64 m_actualSize;
        private ApplicationFileItemList m_files;
        private BitmapSource m_appIcon;
        private bool m_enabled;
        /// <summary>
        /// Percentage of enabled files that are pinned. The PinningProgress setter clamps it to
        /// 0..100, and the setter also decides from it whether the progress bar shows.
        /// </summary>
        private uint m_pinningProgress;
        private ProgressVisibility m_pinningProgressVisibility;
        /// <summary>
        /// Number of files in Files whose Enabled flag is set. Every decrement in this class checks
        /// for zero first, so this unsigned counter does not wrap around.
        /// </summary>
        private uint m_numEnabledFiles;
        /// <summary>
        /// Number of enabled files known to be pinned. PinningProgress is set to this count times
        /// 100 divided by m_numEnabledFiles, truncated, or to 0 when no file is enabled; for
        /// example, 1 of 3 gives 33.
        /// </summary>
        private uint m_numPinnedFiles;
        /// <summary>
        /// Subscriber lists behind the custom event accessors below. Each list is changed under
        /// m_thisLock and raised by walking a GetInvocationList snapshot.
        /// </summary>
        private ApplicationItem_OnGetFilesEventDelegate m_getFilesEventHandlers;
        private ApplicationItem_OnAddFileEventDelegate m_fileAddedEventHandlers;
        private ApplicationItem_OnRemoveFileEventDelegate m_fileRemovedEventHandlers;
        private ApplicationFileItem_OnEnabledChangedEventDelegate m_fileEnabledChangedEventHandlers;
        private ApplicationFileItem_OnPinEventDelegate m_filePinnedEventHandlers;
        private ApplicationFileItem_OnUnpinEventDelegate m_fileUnpinnedEventHandlers;
        private ApplicationItem_OnPinEventDelegate m_pinnedEventHandlers;
        private ApplicationItem_OnPinFailureEventDelegate m_pinFailureEventHandlers;
        private ApplicationItem_OnUnpinEventDelegate m_unpinnedEventHandlers;
        private ApplicationItem_OnUnpinFailureEventDelegate m_unpinFailureEventHandlers;
        /// <summary>
        /// Callbacks handed to every file already in Files and to each file registered later. The
        /// files therefore use whatever callbacks this item currently holds.
        /// </summary>
        private ProfileItemIsFilePinnedDelegate m_isFilePinnedCallback;
        private ProfileItemSafeToUnpinFileDelegate m_safeToUnpinCallback;
        /// <summary>
        /// Guards writes to the fields, the counters and the subscriber lists. PropertyChanged is
        /// raised only after this lock is released, so handlers do not run inside it.
        /// </summary>
        private object m_thisLock;
        /// <summary>
        /// One slot per kind of worker. Before replacing a slot, the Init methods wait for any live
        /// thread in it to end. CancelAllOperations aborts whatever thread each slot holds.
        /// </summary>
        private Thread m_getFilesThread;
        private Thread m_pinAppFilesThread;
        private Thread m_unpinAppFilesThread;
        private Thread m_pinAppFileThread;
        private Thread m_unpinAppFileThread;
        /// <summary>
        /// An unnamed mutex, so it is local to this item. Pin, Unpin, CancelAllOperations and the
        /// four pin and unpin workers hold it while they touch the files. A mutex must be released
        /// by the thread that took it, which is why each method releases it in its own finally
        /// block.
        /// </summary>
        private Mutex m_appItemMutex;
        /// <summary>
        /// A manual-reset signal that Pin, the workers and GetAppFiles check between files.
        /// CancelAllOperations sets it only while it waits for the mutex, and resets it once it
        /// owns the mutex.
        /// </summary>
        private ManualResetEvent m_exitThreadEvent;
        /// <summary>
        /// While true, Files_CollectionChanged does not raise OnAddFileEvent for the files being
        /// added. AddFiles sets it around each AddFile call.
        /// </summary>
        private bool m_DeferSerialization;
        #endregion

        #region Constructors/Destructors
        /// <summary>
        /// Starts with an empty list whose CollectionChanged event is already hooked, so files
        /// added later are registered and counted. Name and ApplicationPath stay null until they
        /// are set, and Type keeps the enum's default value.
        /// </summary>
        public ApplicationItem()
        {
            m_files = new ApplicationFileItemList();
            m_appIcon = null;
            m_enabled = false;
            m_pinningProgress = 0;
            m_pinningProgressVisibility = ProgressVisibility.None;
            m_numEnabledFiles = 0;
            m_numPinnedFiles = 0;
            m_thisLock = new object();
            m_appItemMutex = new Mutex();
            m_exitThreadEvent = new ManualResetEvent(false);
            Files.CollectionChanged += Files_CollectionChanged;
        }

        /// <summary>
        /// Name is set before ApplicationPath, so the path setter finds a name already present and
        /// does not derive one from the executable. Both setters throw ArgumentException on null or
        /// empty input.
        /// </summary>
        public ApplicationItem(string name, string appPath): this()
        {
            Type = ApplicationItemType.Application;
            Name = name;
            ApplicationPath = appPath;
        }

        /// <summary>
        /// Same as the two-argument form. WorkingPath may be null, because its setter makes no
        /// check.
        /// </summary>
        public ApplicationItem(string name, string appPath, string workingPath) : this()
        {
            Type = ApplicationItemType.Application;
            Name = name;
            ApplicationPath = appPath;
            WorkingPath = workingPath;
        }

        /// <summary>
        /// Constructor for a custom file set.  Only files are added by the user via the AddFile and/or AddFiles methods.
        /// </summary>
        /// <param name="name">Name of the file set.</param>
        public ApplicationItem(string name): this()
        {
            // No ApplicationPath is set, so it stays null and ApplicationIcon falls back to the
            // system application icon. GetFiles does nothing for this type.
            Type = ApplicationItemType.CustomFileSet;
            Name = name;
        }

        /// <summary>
        /// Lets the caller choose the type, but a path is still required, because the
        /// ApplicationPath setter rejects null and empty strings.
        /// </summary>
        public ApplicationItem(ApplicationItemType type, string name, string appPath): this()
        {
            Type = type;
            Name = name;
            ApplicationPath = appPath;
        }

        /// <summary>
        /// Like the three-argument form, but also stores a working directory that GetAppFiles
        /// passes to the profiler.
        /// </summary>
        public ApplicationItem(ApplicationItemType type, string name, string appPath, string workingPath) : this()
        {
            Type = type;
            Name = name;
            ApplicationPath = appPath;
            WorkingPath = workingPath;
        }

        /// <summary>
        /// Copy-Constructor.
        /// </summary>
        /// <param name="applicationItem">ApplicationItem object to be copied</param>
        public ApplicationItem(ApplicationItem applicationItem): this()
        {
            //
            // First, wait for the GetAppFiles thread to finish.
            if ((applicationItem.m_getFilesThread != null) && 
                applicationItem.m_getFilesThread.IsAlive)
            {
                // Joining first makes the source's file list complete before it is copied. This
                // constructor blocks until the scan thread ends.
                applicationItem.m_getFilesThread.Join();
            }

            // The source must have a non-empty name, because the Name setter throws otherwise.
            Type = applicationItem.Type;
            Name = applicationItem.Name;
            // Skipped when empty, because the ApplicationPath setter throws on null or empty
            // input. When set and the executable exists, the setter also loads an icon, which the
            // icon copy below replaces.
            if (!string.IsNullOrEmpty(applicationItem.ApplicationPath))
            {
                ApplicationPath = applicationItem.ApplicationPath;
            }
            if (!string.IsNullOrEmpty(applicationItem.WorkingPath))
            {
                WorkingPath = applicationItem.WorkingPath;
            }
            // Copied as a value, so this item starts with the source's total instead of one
            // rebuilt from its files.
            ActualSize = applicationItem.ActualSize;
            // The copied list is assigned rather than filled file by file, so
            // Files_CollectionChanged does not run for these files. They are registered in the
            // loop below instead; the setter hooks the handler to the new list for later changes.
            Files = new ApplicationFileItemList(applicationItem.Files);
            // Reading the source's ApplicationIcon loads it first if the source had none yet.
            ApplicationIcon = applicationItem.ApplicationIcon;
            PinningProgress = applicationItem.PinningProgress;
            PinningProgressVisibility = applicationItem.PinningProgressVisibility;
            // The counters have no setters, so they are copied straight from the source's fields.
            // With them, later pin and unpin events keep the same ratio for progress.
            m_numEnabledFiles = applicationItem.m_numEnabledFiles;
            m_numPinnedFiles = applicationItem.m_numPinnedFiles;

            //
            // Register this instanace to receive the appropriate event notifications
            // from each of the files that have been added to this instance.
            foreach (ApplicationFileItem appFile in Files)
            {
                RegisterEventHandlers(appFile);
            }
        }
        #endregion

        #region Named Properties
        /// <summary>
        /// Application Item Type.
        /// </summary>
        public ApplicationItemType Type
        {
            get { return m_type; }
            set
            {
                // As in the other locking setters, the field is written under m_thisLock and
                // PropertyChanged is raised after the lock is released.
                lock (m_thisLock)
                {
                    m_type = value;
                }
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Application name.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                // Null and empty names are rejected, so once Name is set it is not empty. The
                // ApplicationPath setter checks IsNullOrEmpty(Name) to decide whether a name still
                // needs to be derived.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The name cannot be null or an empty string.");
                }
                lock (m_thisLock)
                {
                    m_name = value;
                }
                OnPropertyChanged("Name");
                // AutomationName is built from Name, so bindings on it are told to refresh as
                // well.
                OnPropertyChanged("AutomationName");
            }
        }

        /// <summary>
        /// Name that is sent to the driver, so that all files of this Application Item
        /// get pinned.
        /// </summary>
        public string AutomationName
        {
            get
            {
                // Enabled items get a prefix. With Name "Editor", the result is
                // "Accelerated_Editor" while Enabled is true and "Editor" otherwise.
                if (Enabled)
                {
                    return "Accelerated_" + Name;
                }

                return Name;
            }
            // Ignores any value. Having a public setter lets XmlSerializer write the property.
            // When the item is read back, the value comes from Name and Enabled again.
            set
            {
            }
        }

        #region ApplicationPath related properties and methods

        /// <summary>
        /// Application path.
        /// </summary>
        public string ApplicationPath
        {
            get { return m_appPath; }
            set
            {
                // The check runs before anything is stored, so a failed set leaves the old path,
                // name and icon unchanged.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The path cannot be null or an empty string.");
                }
                lock (m_thisLock)
                {
                    m_appPath = value;
                }
                OnPropertyChanged("ApplicationPath");

                //
                // Make sure that the executable exists before trying to do anything with it.
                if (File.Exists(m_appPath))
                {
                    //
                    // If the name has been set, then we can stop here.
                    if (string.IsNullOrEmpty(Name))
                    {
                        FileVersionInfo versionInfo;

                        //
                        // We use the FileDescription for the name
                        // and if it's not there, we use the FileName.
                        versionInfo = FileVersionInfo.GetVersionInfo(m_appPath);
                        // FileDescription may be null when the executable has no version resource.
                        // In that case FileName, which holds the path that was passed in, becomes
                        // the name.
                        if (versionInfo.FileDescription != null)
                        {
                            Name = versionInfo.FileDescription;
                        }
                        else
                        {
                            Name = versionInfo.FileName;
                        }
                    }
                    //
                    // Get the associated icon.
                    ApplicationIcon = GetApplicationIcon(m_appPath);
                }
            }
        }

        #endregion //ApplicationPath related properties and methods

        /// <summary>
        /// Working directory for this application: could be used
        /// by other processes or it may be used by the user. 
        /// </summary>
        public string WorkingPath
        {
            get { return m_workingPath; }
            set
            {
                lock (m_thisLock)
                {
                    // No null or empty check is made here. GetAppFiles passes the value on only
                    // when it is non-empty.
                    m_workingPath = value;
                }
                OnPropertyChanged("WorkingPath");
            }
        }

        /// <summary>
        /// Size of the application.
        /// </summary>
        public UInt64 ActualSize
        {
            get { return m_actualSize; }
            set
            {
                lock (m_thisLock)
                {
                    m_actualSize = value;
                }
                // Besides ActualSize, the names Size, DisplaySize and DisplaySizeUnits are raised
                // for size-derived properties, so their bindings refresh from the new total.
                OnPropertyChanged("ActualSize");
                OnPropertyChanged("Size");
                OnPropertyChanged("DisplaySize");
                OnPropertyChanged("DisplaySizeUnits");
            }
        }

        /// <summary>
        /// List of files associated with this application.
        /// </summary>
        [XmlArray]
        public ApplicationFileItemList Files
        {
            get { return m_files; }
            set
            {
                lock (m_thisLock)
                {
                    // The handler moves with the list, so files added to or removed from the new
                    // list are registered, counted and pinned, or unpinned.
                    m_files.CollectionChanged -= Files_CollectionChanged;
                    m_files = value;
                    m_files.CollectionChanged += Files_CollectionChanged;
                }
                OnPropertyChanged("Files");
            }
        }

        /// <summary>
        /// Application icon provided by the ApplicationPath.
        /// </summary>
        [XmlIgnore]
        public BitmapSource ApplicationIcon
        {
            get
            {
                // Loaded on first read and then kept. GetApplicationIcon uses the system
                // application icon when the path is null or missing, so an item without an
                // executable still shows an icon.
                if (m_appIcon == null)
                {
                    m_appIcon = GetApplicationIcon(ApplicationPath);
                }

                return m_appIcon;
            }
            set
            {
                lock (m_thisLock)
                {
                    m_appIcon = value;
                }
                OnPropertyChanged("ApplicationIcon");
            }
        }

        /// <summary>
        /// Indicator of whether this application was selected for pinning.
        /// </summary>
        [XmlIgnore]
        public bool Enabled
        {
            get { return m_enabled; }
            set
            {
                lock (m_thisLock)
                {
                    // Marks the item for pinning. Setting it starts no work by itself. While it is
                    // true, however, Files_CollectionChanged and the enabled-change handler start
                    // pin and unpin threads for the files involved.
                    m_enabled = value;
                }
                OnPropertyChanged("Enabled");
                OnPropertyChanged("AutomationName");
            }
        }

        /// <summary>
        /// this applicationtime is tagged for unpinning.
        /// </summary>
        [XmlIgnore]
        public bool UnpinAttempt
        {
            // A plain flag for callers. Unlike the other setters, it raises no PropertyChanged.
            get { return m_unpinattempt; }
            set
            {
                lock (m_thisLock)
                {
                    m_unpinattempt = value;
                }
            }
        }
        /// <summary>
        /// What is the progress of pinning this application.
        /// </summary>
        [XmlIgnore]
        public uint PinningProgress
        {
            get { return m_pinningProgress; }
            set
            {
                lock (m_thisLock)
                {
                    // Values above 100 are clamped. For example, setting 250 stores 100 and
                    // collapses the bar, 37 is stored as-is and shows the bar, and 0 collapses it.
                    // Only values from 1 to 99 leave the bar visible.
                    m_pinningProgress = (Math.Min(value, 100));
                }
                OnPropertyChanged("PinningProgress");

                //
                // The values that set the PinningProgress here are not
                // necessarily done in a graceful order.  As a result, we will be protective
                // of the PinningProgressVisibility setting, leaving the progress visible
                // until we are sure that we are done.
                if ((m_pinningProgress > 0) && (m_pinningProgress < 100))
                {
                    PinningProgressVisibility = ProgressVisibility.Visible;
                }
                else
                {
                    PinningProgressVisibility = ProgressVisibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// When is the Pinning Progress visible?
        /// </summary>
        [XmlIgnore]
        public ProgressVisibility PinningProgressVisibility
        {
            get { return m_pinningProgressVisibility; }
            set
            {
                lock (m_thisLock)
                {
                    m_pinningProgressVisibility = value;
                }
                OnPropertyChanged("PinningProgressVisibility");
            }
        }
        #endregion

        #region Event handler definitions
        /// <summary>
        /// When we're done getting the files related to the application (i.e. done
        /// enumerating the handles).
        /// </summary>
        public event ApplicationItem_OnGetFilesEventDelegate OnGetFilesEvent
        {
            // The custom accessors change each subscriber list under m_thisLock. The raising code
            // takes a GetInvocationList snapshot and calls each delegate in turn, so a subscriber
            // that throws stops the ones after it from being called.
            add { lock (m_thisLock) { m_getFilesEventHandlers += value; } }
            remove { lock (m_thisLock) { m_getFilesEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file is added to the Files collection.
        /// </summary>
        public event ApplicationItem_OnAddFileEventDelegate OnAddFileEvent
        {
            add { lock (m_thisLock) { m_fileAddedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_fileAddedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file is removed from the Files collection.
        /// </summary>
        public event ApplicationItem_OnRemoveFileEventDelegate OnRemoveFileEvent
        {
            add { lock (m_thisLock) { m_fileRemovedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_fileRemovedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file's Enabled flag changed.
        /// </summary>
        public event ApplicationFileItem_OnEnabledChangedEventDelegate OnFileEnabledChangedEvent
        {
            add { lock (m_thisLock) { m_fileEnabledChangedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_fileEnabledChangedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file is pinned.
        /// </summary>
        public event ApplicationFileItem_OnPinEventDelegate OnPinFileEvent
        {
            add { lock (m_thisLock) { m_filePinnedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_filePinnedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file is unpinned.
        /// </summary>
        public event ApplicationFileItem_OnUnpinEventDelegate OnUnpinFileEvent
        {
            add { lock (m_thisLock) { m_fileUnpinnedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_fileUnpinnedEventHandlers -= value; } }
        }

        /// <summary>
        /// When the application has been pinned.
        /// </summary>
        public event ApplicationItem_OnPinEventDelegate OnPinEvent
        {
            add { lock (m_thisLock) { m_pinnedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_pinnedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file in the collection failed to pin.
        /// </summary>
        public event ApplicationItem_OnPinFailureEventDelegate OnPinFailureEvent
        {
            add { lock (m_thisLock) { m_pinFailureEventHandlers += value; } }
            remove { lock (m_thisLock) { m_pinFailureEventHandlers -= value; } }
        }

        /// <summary>
        /// When the application has been unpinned.
        /// </summary>
        public event ApplicationItem_OnUnpinEventDelegate OnUnpinEvent
        {
            add { lock (m_thisLock) { m_unpinnedEventHandlers += value; } }
            remove { lock (m_thisLock) { m_unpinnedEventHandlers -= value; } }
        }

        /// <summary>
        /// When a file in the collection failed to unpin.
        /// </summary>
        public event ApplicationItem_OnUnpinFailureEventDelegate OnUnpinFailureEvent
        {
            add { lock (m_thisLock) { m_unpinFailureEventHandlers += value; } }
            remove { lock (m_thisLock) { m_unpinFailureEventHandlers -= value; } }
        }
        #endregion

        #region Callback Delegate Properties
        /// <summary>
        /// The method that is called when checking if a file is already pinned.
        /// </summary>
        [XmlIgnore]
        public ProfileItemIsFilePinnedDelegate IsFilePinnedCallback
        {
            get { return m_isFilePinnedCallback; }
            set
            {
                // Pushed to every file currently in Files. Files added later get it through
                // RegisterEventHandlers. Unlike the other setters, this one takes no lock and
                // raises no PropertyChanged.
                m_isFilePinnedCallback = value;

                foreach (ApplicationFileItem appFile in Files)
                {
                    appFile.IsFilePinnedCallback = m_isFilePinnedCallback;
                }
            }
        }

        /// <summary>
        /// The method that is called before unpinning a file to see if it is safe to do so.
        /// </summary>
        [XmlIgnore]
        public ProfileItemSafeToUnpinFileDelegate SafeToUnpinCallback
        {
            get { return m_safeToUnpinCallback; }
            set
            {
                // Passed on to the files the same way as IsFilePinnedCallback. Removed files lose
                // it in UnregisterEventHandlers.
                m_safeToUnpinCallback = value;

                foreach(ApplicationFileItem appFile in Files)
                {
                    appFile.SafeToUnpinCallback = m_safeToUnpinCallback;
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// This method is called to populate the "Files" of the current application
        /// with the files from the executable that is associated with it.
        /// </summary>
        /// <returns>True if this method succeeds; false otherwise.</returns>
        public bool GetFiles()
        {
            // Returns true when a scan was started or a running scan was waited for. Returns false
            // for custom file sets, or while any pin or unpin worker is alive. The files are added
            // on a background thread by GetAppFiles, and OnGetFilesEvent reports when that thread
            // finishes.
            Boolean returnVal = false;

            //
            // We can only get files if this is an application, we are not pinning or unpinning
            // anything and we have not already been here before.
            if (Type == ApplicationItemType.Application)
            {
                // Each of the four pin and unpin slots must be empty or hold a finished thread.
                // Otherwise nothing starts and false is returned.
                if (((m_pinAppFilesThread == null) || (!m_pinAppFilesThread.IsAlive)) &&
                    ((m_pinAppFileThread == null) || (!m_pinAppFileThread.IsAlive)) &&
                    ((m_unpinAppFilesThread == null) || (!m_unpinAppFilesThread.IsAlive)) &&
                    ((m_unpinAppFileThread == null) || (!m_unpinAppFileThread.IsAlive)))
                {
                    returnVal = true;

                    //
                    // Prepare and start a thread that will get the files that are
                    // associated with this Application.
                    if ((m_getFilesThread != null) && (m_getFilesThread.IsAlive))
                    {
                        // A scan that is still running is waited for rather than doubled. This
                        // call blocks until the scan ends, and no new scan is started.
                        m_getFilesThread.Join();
                    }
                    else
                    {
                        // The new thread runs GetAppFiles, which fills Files through AddFile.
                        InitGetAppFilesThread();
                        m_getFilesThread.Start();
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Add file to the list of application files.
        /// </summary>
        /// <param name="filePath">Absolute path to the file to be added to the list.</param>
        /// <returns>The new ApplicationFileItem, or null if the file does not exist.</returns>
        public ApplicationFileItem AddFile(string filePath)
        {
            // Any existing path yields a new object, but it is added and its size counted only
            // when Files holds no equal item. A duplicate path therefore returns an object that is
            // not in the list. Null, empty or missing paths return null.
            ApplicationFileItem newAppFile = null;

            if ((!string.IsNullOrEmpty(filePath)) && (File.Exists(filePath)))
            {
                newAppFile = new ApplicationFileItem(filePath);

                // Contains uses ApplicationFileItem's own equality, so a file counts as already
                // present whenever that type treats the two items as equal.
                if (!Files.Contains(newAppFile))
                {
                    if (newAppFile.Enabled)
                    {
                        // The size is added before Add, so ActualSize already includes the file
                        // when Files_CollectionChanged runs and notifies subscribers.
                        ActualSize += newAppFile.ActualSize;
                    }
                    // Add runs Files_CollectionChanged on this thread. The file is hooked and
                    // counted, reported through OnAddFileEvent, and pinned on a new PinAppFiles
                    // thread if this item is Enabled.
                    Files.Add(newAppFile);
                }
            }

            return newAppFile;
        }

        /// <summary>
        /// Add array of files to the list of files associated with this application.
        /// </summary>
        /// <param name="filePaths">Absolute paths to the files in the form of an array.</param>
        /// <returns>List of the ApplicationFileItems created, or null if no array was given.</returns>
        public ApplicationFileItemList AddFiles(string[] filePaths)
        {
            // Null input returns null. An array whose paths all fail returns an empty list.
            // Entries follow the input order and include the duplicate objects AddFile returns.
            ApplicationFileItemList appFiles = null;

            if (filePaths != null)
            {
                appFiles = new ApplicationFileItemList();
                foreach (string path in filePaths)
                {
                    // Set for each AddFile call, so bulk adds do not raise OnAddFileEvent per
                    // file. Counting, size tracking and pinning still happen for every added file.
                    m_DeferSerialization = true;
                    ApplicationFileItem appFile = AddFile(path);
                    if (appFile != null)
                    {
                        appFiles.Add(appFile);
                    }
                    m_DeferSerialization = false;
                }
            }

            return appFiles;
        }

        /// <summary>
        /// Remove a file from the list using its absoulte path to the file.
        /// </summary>
        /// <param name="filePath">Absolute path to the file.</param>
        /// <returns>SmartPinError status.</returns>
        public SmartPinError RemoveFile(string filePath)
        {
            // WrongInputParameters is returned both for a null or empty path and for a path that
            // matches no listed file.
            SmartPinError status = SmartPinError.Status_Error_WrongInputParameters;

            if (!string.IsNullOrEmpty(filePath))
            {
                //
                // Find file based on path, and then remove if found.
                foreach (ApplicationFileItem appFile in Files)
                {
                    // Paths are matched ignoring case, and only the first match is removed. For
                    // example, C:\App\A.DLL matches c:\app\a.dll.
                    if (string.Compare(appFile.Path, filePath, true) == 0)
                    {
                        // The enabled count and ActualSize are lowered here because the Remove
                        // case of Files_CollectionChanged only unhooks, reports and unpins; it
                        // does not change them.
                        if (appFile.Enabled)
                        {
                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }
                            // Floored at zero. For example, with ActualSize at 100 and a 150-byte
                            // file, ActualSize becomes 0 instead of wrapping around as an unsigned
                            // value.
                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            else
                            {
                                ActualSize = 0;
                            }
                        }
                        // Remove raises the Remove case of Files_CollectionChanged. That unhooks
                        // the file, raises OnRemoveFileEvent and, while Enabled, unpins it on a
                        // new thread.
                        if (Files.Remove(appFile))
                        {
                            status = SmartPinError.Status_Success;
                        }
                        else
                        {
                            //
                            // This "shouldn't" happen.  The file was just found in the list.
                            status = SmartPinError.Status_Error_General;
                        }
                        // Leaving the loop right after Remove keeps foreach from advancing over a
                        // list that has just changed, which would throw InvalidOperationException.
                        break;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Remove a file from the list using an ApplicationFileItem object.
        /// </summary>
        /// <param name="appFile">ApplicationFileItem object.</param>
        /// <returns>SmartPinError status.</returns>
        public SmartPinError RemoveFile(ApplicationFileItem appFile)
        {
            // Same bookkeeping as the path overload, but the file is found with Contains, that is,
            // by item equality rather than by path text.
            SmartPinError status = SmartPinError.Status_Error_WrongInputParameters;

            if ((appFile != null) && (Files.Contains(appFile)))
            {
                if (appFile.Enabled)
                {
                    lock (m_thisLock)
                    {
                        if (m_numEnabledFiles != 0)
                        {
                            m_numEnabledFiles--;
                        }
                    }
                    if (ActualSize >= appFile.ActualSize)
                    {
                        ActualSize -= appFile.ActualSize;
                    }
                    else
                    {
                        ActualSize = 0;
                    }
                }

                if (Files.Remove(appFile))
                {
                    status = SmartPinError.Status_Success;
                }
                else
                {
                    status = SmartPinError.Status_Error_General;
                }
            }

            return status;
        }

        /// <summary>
        /// Remove all files corresponding to an array of files.
        /// </summary>
        /// <param name="filePaths">Array of absolute file paths.</param>
        /// <returns>SmartPinError status.</returns>
        public SmartPinError RemoveFiles(string[] filePaths)
        {
            // Each path is tried even after a failure. The result is Success for an empty array,
            // NotAllFilesRemoved if any path was not removed, and WrongInputParameters for null.
            SmartPinError status = SmartPinError.Status_Error_WrongInputParameters;

            if (filePaths != null)
            {
                status = SmartPinError.Status_Success;
                foreach (string path in filePaths)
                {
                    // Either error from RemoveFile, an unknown path or a general failure, is
                    // folded into NotAllFilesRemoved.
                    if (RemoveFile(path) != SmartPinError.Status_Success)
                    {
                        status = SmartPinError.Status_Error_NotAllFilesRemoved;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Remove all files from the list of files.
        /// </summary>
        /// <param name="appFiles">List of Application Files.</param>
        /// <returns>SmartPinError status.</returns>
        public SmartPinError RemoveFiles(ApplicationFileItemList appFiles)
        {
            // Same result rules as the path-array overload. The list passed in must not be Files
            // itself, because removing from Files while it is being enumerated would throw.
            SmartPinError status = SmartPinError.Status_Error_WrongInputParameters;

            if (appFiles != null)
            {
                status = SmartPinError.Status_Success;
                foreach (ApplicationFileItem appFile in appFiles)
                {
                    if (RemoveFile(appFile) != SmartPinError.Status_Success)
                    {
                        status = SmartPinError.Status_Error_NotAllFilesRemoved;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Checks if given application file exists.
        /// </summary>
        /// <returns>True if file exists and enabled in collection.</returns>
        public bool FileExists(ApplicationFileItem appFile)
        {
            // A null argument gives false.
            if (appFile == null)
            {
                return false;
            }

            // IndexOf finds the first listed item equal to appFile by ApplicationFileItem's
            // equality; -1 means there is none.
            int index = Files.IndexOf(appFile);
            if (index == -1)
                return false;

            ApplicationFileItem item = Files[index];

            if (object.ReferenceEquals(item, appFile))
                return false;

            // When an equal but distinct item is listed, the answer is that item's Enabled flag.
            return item.Enabled;
        }

        /// <summary>
        /// Update the ApplicationFileItem's refCount as well as copying over the LBA information as
        /// required.
        /// </summary>
        public SmartPinError UpdateFileRefCount(ApplicationFileItem appFile, UInt32 newRefCount)
        {
            // Returns WrongInputParameters for null and NothingToDo when no equal file is listed.
            // Success comes only when the listed item is appFile itself and is enabled. An equal
            // but distinct item, or a disabled one, leaves WrongInputParameters and changes
            // nothing.
            SmartPinError status = SmartPinError.Status_Error_WrongInputParameters;

            if (appFile != null)
            {
                int index = Files.IndexOf(appFile);
                if (index == -1)
                {
                    return SmartPinError.Status_Error_NothingToDo;
                }

                ApplicationFileItem item = Files[index];

                if (object.ReferenceEquals(item, appFile) && item.Enabled)
                {
                    lock (m_thisLock)
                    {
                        item.RefCount = newRefCount;
                        // Counted as pinned only when there is LBA data to take over.
                        if ((item.LBAData == null) && (appFile.LBAData != null))
                        {
                            item.LBAData = appFile.LBAData;
                            m_numPinnedFiles++;
                        }
                    }

                    // For example, 3 pinned of 4 enabled gives (3/4)*100 = 75. One of 3 gives
                    // 33.33, which the uint cast truncates to 33.
                    if (m_numEnabledFiles == 0)
                    {
                        PinningProgress = 0;
                    }
                    else
                    {
                        PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
                    }
                    status = SmartPinError.Status_Success;
                }
}

            return status;
        }

        /// <summary>
        /// Returns the listed item equal to appFile when that item has LBA data, otherwise null.
        /// The returned object may be a different instance from the argument.
        /// </summary>
        public ApplicationFileItem GetPinnedFile(ApplicationFileItem appFile)
        {
            int index = Files.IndexOf(appFile);
            if (index == -1)
            {
                return null;
            }

            ApplicationFileItem item = Files[index];
            if (item.LBAData != null)
            {
                return item;
            }

            return null;
        }

        /// <summary>
        /// Pin this application.
        /// </summary>
        /// <returns>Resulting SmartPin status.</returns>
        public SmartPinError Pin()
        {
            // Works in two passes under m_appItemMutex. The first rebuilds ActualSize and disables
            // files that cannot fit; the second pins each file. OnPinFailureEvent and then
            // OnPinEvent are raised after the mutex is released. The status reports the last
            // exception type met, Success, or WaitEvent on cancel.
            SmartPinError status = SmartPinError.Status_Success;

            // A value of 1 makes the progress bar visible at once, because the setter shows it for
            // values from 1 to 99.
            PinningProgress = 1;
            try
            {
                // Waits for a running file scan, so the passes below see the full file list.
                if ((m_getFilesThread != null) && (m_getFilesThread.IsAlive))
                {
                    m_getFilesThread.Join();
                }

                ApplicationFileItemList failedFiles = new ApplicationFileItemList();
                // Blocks until no other pin or unpin pass holds the mutex. The finally below
                // releases it, including on the early cancel return.
                m_appItemMutex.WaitOne();
                try
                {
                    // Rebuilt from zero by the loop, so the total matches the files as they are
                    // now.
                    ActualSize = 0;
 
                    //
                    // Calculate ActualSize by adding up each file's ActualSize.
                    foreach (ApplicationFileItem appFile in Files)
                    {
                        // Each enabled file on disk is compared with the space GetAppPinFreeSize
                        // reports. For example, with 10 free, a file of 10 or more stays enabled
                        // only if IsFilePinnedCallback returns data, and is otherwise disabled and
                        // left out of the total. A file of 9 is added straight away.
                        if (appFile.Enabled && appFile.Exists)
                        {
                            UInt64 freeSize = 0;
                            SmartPin.HWInterface.GetAppPinFreeSize(ref freeSize);
                            if (appFile.ActualSize >= freeSize)
                            {
                                byte[] pinnedData = appFile.IsFilePinnedCallback(appFile);
                                if (pinnedData == null)
                                {
                                    // Disabling the file runs OnFileEnabledChangedEventHandler,
                                    // which drops the enabled count by one and rebuilds ActualSize
                                    // from every other file; the sum this loop has built so far is
                                    // put back, as the loop adds the rest.
                                    UInt64 sizeSoFar = ActualSize;
                                    appFile.Enabled = false;
                                    ActualSize = sizeSoFar;
                                }
                                else
                                {
                                    ActualSize += appFile.ActualSize;
                                }
                            }
                            else
                            {
                                ActualSize += appFile.ActualSize;
                            }
                        }
                        // Enabled files that are not on disk but still carry a recorded size are
                        // counted as well.
                        if (appFile.Enabled)
                        {
                            if (!appFile.Exists)
                            {
                                if (appFile.ActualSize != 0)
                                {
                                    ActualSize += appFile.ActualSize;
                                }
                            }
                        }
                        else
                        {
                            // For disabled files, only the recorded size is refreshed from disk,
                            // or set to 0 when the file is gone. They add nothing to ActualSize.
                            if (File.Exists(appFile.Path))
                            {
                                FileInfo fileInfo = new FileInfo(appFile.Path);
                                if (Convert.ToUInt64(fileInfo.Length) != appFile.ActualSize)
                                {
                                    appFile.ActualSize = Convert.ToUInt64(fileInfo.Length);
                                }
                            }
                            else
                            {
                                appFile.ActualSize = 0;
                            }
                        }
                    }

                    // Every listed file is passed to Pin here, whatever its Enabled flag. Each
                    // file's failure is handled on its own, so one failure does not stop the pass.
                    foreach (ApplicationFileItem appFile in Files)
                    {
                        // A set exit event ends the pass with Status_Error_WaitEvent. No events
                        // are raised, and PinningProgress keeps its current value.
                        if (m_exitThreadEvent.WaitOne(0, false))
                        {
                            return SmartPinError.Status_Error_WaitEvent;
                        }
                        try
                        {
                            if (File.Exists(appFile.Path))
                            {
                                appFile.Pin();
                            }
                            else
                            {
                                //
                                // File may have been deleted. Get rid of it.
                                if (appFile.LBAData == null)
                                {
                                    // A missing file that was never pinned is taken out of the
                                    // enabled count and the total, then disabled.
                                    lock (m_thisLock)
                                    {
                                        if (m_numEnabledFiles != 0)
                                        {
                                            m_numEnabledFiles--;
                                        }
                                    }
                                    if (ActualSize >= appFile.ActualSize)
                                    {
                                        ActualSize -= appFile.ActualSize;
                                    }
                                    if (appFile.Enabled)
                                    {
                                        appFile.Enabled = false;
                                    }
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // For this and the next two expected exception types, the status
                            // records the type. If the file holds no LBA data, it is taken out of
                            // the counts and disabled. It is not added to failedFiles, so no
                            // failure event names it.
                            status = SmartPinError.Status_Error_ExceptionOccured_InvalidOperationException;
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }

                            continue;
                        }
                        catch (ArgumentException)
                        {
                            status = SmartPinError.Status_Error_ExceptionOccured_ArgumentException;
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                   appFile.Enabled = false;
                                }
                            }

                            continue;
                        }
                        catch (NullReferenceException)
                        {
                            status = SmartPinError.Status_Error_ExceptionOccured_NullReferenceException;
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception takes the file out of the counts whether or not
                            // it holds LBA data. The exception is logged and the file is added to
                            // failedFiles for OnPinFailureEvent.
                            status = SmartPinError.Status_Error_ExceptionOccured;

                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }

                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            OnPropertyChanged("ActualSize");
                            if (appFile.Enabled)
                            {
                               appFile.Enabled = false;
                            }
                            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                                    string.Format("[ApplicationItem.Pin] Exception: {0} {1}", ex.Message, ActualSize.ToString()));
                            // Only files that reach this general catch are listed in the failure
                            // event.
                            failedFiles.Add(appFile);
                        }
                    }
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO,
                        string.Format("[ApplicationItem.Pin] \"{0}\" has been pinned.", Name));

                // After the pass, every file still enabled is treated as pinned. Progress
                // therefore ends at 100 when any file is enabled and at 0 when none is, and both
                // values collapse the progress bar.
                m_numPinnedFiles = m_numEnabledFiles;
                if (m_numEnabledFiles == 0)
                {
                    PinningProgress = 0;
                }
                else
                {
                    PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
                }

                // Failure subscribers hear first. OnPinEvent then fires even when some files
                // failed.
                if ((failedFiles.Count != 0)
                    && (m_pinFailureEventHandlers != null))
                {
                    ApplicationItemFailureEventArgs failureArgs = new ApplicationItemFailureEventArgs(failedFiles);
                    Delegate[] subscribers = m_pinFailureEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnPinFailureEventDelegate d = subscriber as ApplicationItem_OnPinFailureEventDelegate;
                        d(this, failureArgs);
                    }
                }

                if (m_pinnedEventHandlers != null)
                {
                    ApplicationItemEventArgs pinnedArgs = new ApplicationItemEventArgs(this);
                    Delegate[] subscribers = m_pinnedEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnPinEventDelegate d = subscriber as ApplicationItem_OnPinEventDelegate;
                        d(this, pinnedArgs);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                status = SmartPinError.Status_Error_ExceptionOccured_ThreadAbortException;
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.Pin] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
            }

            return status;
        }

        /// <summary>
        /// Unpin the application.
        /// </summary>
        /// <returns>Resulting status.</returns>
        public SmartPinError Unpin()
        {
            // Stops every worker first, then unpins each file under the mutex. It then clears the
            // pinned count and progress, raises OnUnpinFailureEvent for files that hit an
            // unexpected exception, and finally raises OnUnpinEvent.
            SmartPinError status = SmartPinError.Status_Success;

            try
            {
                ApplicationFileItemList failedFiles = new ApplicationFileItemList();

                //
                // Cancel all operations so as to prevent unpinning while pinning/unpinning.
                CancelAllOperations();

                //
                // Wait for others to finish before unpinning the whole thing.
                m_appItemMutex.WaitOne();

                try
                {
                    foreach (ApplicationFileItem appFile in Files)
                    {
                        try
                        {
                            // Every listed file is passed to Unpin, whether enabled or not.
                            appFile.Unpin();
                        }
                        catch (InvalidOperationException)
                        {
                            // The three expected exception types only set the status. Those files
                            // are not reported as failed.
                            status = SmartPinError.Status_Error_ExceptionOccured_InvalidOperationException;
                            continue;
                        }
                        catch (ArgumentException)
                        {
                            status = SmartPinError.Status_Error_ExceptionOccured_ArgumentException;
                            continue;
                        }
                        catch (NullReferenceException)
                        {
                            status = SmartPinError.Status_Error_ExceptionOccured_NullReferenceException;
                            continue;
                        }
                        catch (Exception ex)
                        {
                            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                                    string.Format("[ApplicationItem.Unpin] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                                    ));
                            failedFiles.Add(appFile);
                            status = SmartPinError.Status_Error_ExceptionOccured;
                        }
                    }
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }
                
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO,
                        string.Format("[ApplicationItem.Unpin] \"{0}\" has been unpinned.", Name));

                // Reset even when some files failed, so progress reads 0 and the bar collapses.
                // m_numEnabledFiles is left as it was.
                m_numPinnedFiles = 0;
                PinningProgress = 0;
                if ((failedFiles.Count != 0)
                    && (m_unpinFailureEventHandlers != null))
                {
                    ApplicationItemFailureEventArgs failureArgs = new ApplicationItemFailureEventArgs(failedFiles);
                    Delegate[] subscribers = m_unpinFailureEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnUnpinFailureEventDelegate d = subscriber as ApplicationItem_OnUnpinFailureEventDelegate;
                        d(this, failureArgs);
                    }
                }

                if (m_unpinnedEventHandlers != null)
                {
                    ApplicationItemEventArgs unpinnedArgs = new ApplicationItemEventArgs(this);
                    Delegate[] subscribers = m_unpinnedEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnUnpinEventDelegate d = subscriber as ApplicationItem_OnUnpinEventDelegate;
                        d(this, unpinnedArgs);
                    }
                }

            }
            catch (ThreadAbortException ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.Unpin] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
                status = SmartPinError.Status_Error_ExceptionOccured_ThreadAbortException;
            }
            return status;
        }

        /// <summary>
        /// Validate all the files within this ApplicationItem to make sure
        /// that they exists on the disk.
        /// </summary>
        /// <param name="invalidAppFiles">List of files that are no longer valid and will have to be removed</param>
        public bool Validate(out ApplicationFileItemList invalidAppFiles)
        {
            // Returns false only when an Application's executable is missing, and then turns the
            // item into a CustomFileSet that keeps its files. Files that fail their own Validate
            // are collected in invalidAppFiles but left in Files. Removing them is up to the
            // caller and does not affect the return value.
            bool isValid = true;

            invalidAppFiles = new ApplicationFileItemList();

            //
            // If the application file does not exist, make this a customfileset.
            if ((Type == ApplicationItemType.Application) && (!File.Exists(ApplicationPath)))
            {
                Type = ApplicationItemType.CustomFileSet;
                isValid = false;
            }

            foreach (ApplicationFileItem appFile in Files)
            {
                // Every file is checked, even after one has failed, so the out list holds all of
                // the invalid files.
                if (!appFile.Validate())
                {
                    invalidAppFiles.Add(appFile);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Determine whether we need to update the size for the file.
        /// </summary>
        /// <param name="filesToUpdate">Files that need to be updated.</param>
        /// <returns>True if one or more files needs to be updated; false otherwise.</returns>
        public bool NeedsUpdate(out ApplicationFileItemList filesToUpdate)
        {
            // Collects every file whose NeedsUpdate returns true. The result is true exactly when
            // that list is non-empty.
            bool returnVal = false;

            filesToUpdate=new ApplicationFileItemList();
            foreach (ApplicationFileItem appFile in Files)
            {
                if (appFile.NeedsUpdate())
                {
                    returnVal = true;
                    filesToUpdate.Add(appFile);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Flattens the LBA ranges of all files into one collection, in file order. Files without
        /// LBA data contribute nothing.
        /// </summary>
        public Collection<SmartPin.READYDRIVE_LBA_RANGE> GetLBAData()
        {
            Collection<SmartPin.READYDRIVE_LBA_RANGE> lbaDataCollection =
                new Collection<SmartPin.READYDRIVE_LBA_RANGE>();

            foreach (ApplicationFileItem appFile in Files)
            {
                SmartPin.READYDRIVE_LBA_RANGE[] lbaData = appFile.GetLBAData();
                if (lbaData != null)
                {
                    foreach (SmartPin.READYDRIVE_LBA_RANGE lbaRange in lbaData)
                    {
                        // A range with zero count and zero bounds ends a file's array. That range
                        // and any after it in the same array are not added.
                        if((lbaRange.Count == 0)&&
                          (lbaRange.lba.LowerLBA==0) && 
                          (lbaRange.lba.UpperLBA == 0))
                        {
                            break;
                        }
                        lbaDataCollection.Add(lbaRange);
                    }
                }            
            }

            return lbaDataCollection;
        }

        /// <summary>
        /// Stops background work. If another thread holds the mutex, the exit event stays raised
        /// until that thread lets go; then every stored worker thread, finished or not, is aborted.
        /// Each failed abort is logged, the rest are still tried, and ExceptionOccured is returned.
        /// </summary>
        public SmartPinError CancelAllOperations()
        {
            SmartPinError status = SmartPinError.Status_Success;

            //
            // Signal the event so that we exit all operations as soon as possible (i.e after every iteration).
            // As a result, this event is Reset after we're done here.
            if (!m_appItemMutex.WaitOne(0, false))
            {
                // Signalled only while another thread holds the mutex. Workers see it at their
                // next check and return, which releases the mutex through their finally blocks.
                m_exitThreadEvent.Set();
                // From here until the finally, this thread owns the mutex. No pin or unpin worker
                // is inside its locked section while the aborts run.
                m_appItemMutex.WaitOne();
                // Reset before the aborts, so later Pin calls and new workers are not stopped by a
                // stale signal.
                m_exitThreadEvent.Reset();
            }

            try
            {
                // GetAppFiles does not take the mutex, so the scan may be aborted in the middle of
                // its loop. Files added up to that point stay in the list.
                if (m_getFilesThread != null)
                {
                    try
                    {
                        m_getFilesThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.CancelAllOperations] Exception: {0} (type{1})", ex.Message, ex.GetType().ToString())
                                );
                        status = SmartPinError.Status_Error_ExceptionOccured;
                    }
                }

                if (m_pinAppFilesThread != null)
                {
                    try
                    {
                        m_pinAppFilesThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.CancelAllOperations] Exception: {0} (type{1})", ex.Message, ex.GetType().ToString())
                                );
                        status = SmartPinError.Status_Error_ExceptionOccured;
                    }
                }

                if (m_pinAppFileThread != null)
                {
                    try
                    {
                        m_pinAppFileThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.CancelAllOperations] Exception: {0} (type{1})", ex.Message, ex.GetType().ToString())
                                );
                        status = SmartPinError.Status_Error_ExceptionOccured;
                    }
                }

                if (m_unpinAppFilesThread != null)
                {
                    try
                    {
                        m_unpinAppFilesThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.CancelAllOperations] Exception: {0} (type{1})", ex.Message, ex.GetType().ToString())
                                );
                        status = SmartPinError.Status_Error_ExceptionOccured;
                    }
                }

                if (m_unpinAppFileThread != null)
                {
                    try
                    {
                        m_unpinAppFileThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.CancelAllOperations] Exception: {0} (type{1})", ex.Message, ex.GetType().ToString())
                                );
                        status = SmartPinError.Status_Error_ExceptionOccured;
                    }
                }
            }
            finally
            {
                // Releases the ownership taken by either the zero-timeout WaitOne or the blocking
                // one. Each path takes the mutex exactly once.
                m_appItemMutex.ReleaseMutex();
            }

            return status;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Body of the scan thread. It asks AppProfiler for the application's files, adds each
        /// through AddFile, then raises OnGetFilesEvent. A cancel or a profiler exception ends it
        /// early, and then no event is raised.
        /// </summary>
        protected void GetAppFiles()
        {
            // A cancel signalled before the thread got going ends it before the profiler runs.
            if (m_exitThreadEvent.WaitOne(0, false))
            {
                return;
            }

            string[] appFiles;

            //
            // Get the files that are associated with this application.
            try
            {
                // Built from m_appPath. WorkingDirectory is set only when a working path was
                // given.
                SmartPin.AppProfiler appProfiler =
                    new SmartPin.AppProfiler(m_appPath);
                if (!string.IsNullOrEmpty(m_workingPath))
                {
                    appProfiler.WorkingDirectory = m_workingPath;
                }
                // An empty sort-flag array is passed, so no sort option is requested.
                SmartPin.SortByFlag[] sortFlags = new SmartPin.SortByFlag[] { };
                appFiles = appProfiler.GetAppFiles(sortFlags);
            }
            catch (Exception ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.GetAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
                // On any profiler failure the scan ends with no files added, and OnGetFilesEvent
                // is not raised.
                return;
            }

            foreach (string filePath in appFiles)
            {
                // Checked before each file, so a cancel stops the scan between files. Files added
                // so far remain, and no event is raised.
                if (m_exitThreadEvent.WaitOne(0, false))
                {
                    return;
                }
                try
                {
                    // AddFile skips missing paths and duplicates. An exception from it, including
                    // one from the add handlers it triggers, is logged and the next path is tried.
                    AddFile(filePath);
                }
                catch (Exception ex)
                {
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                            string.Format("[ApplicationItem.GetAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                            ));
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                            string.Format("[ApplicationItem.GetAppFiles] File not added: {0}", filePath)
                            );
                }
            }

            // Subscribers run on the scan thread, not on the thread that called GetFiles.
            if (m_getFilesEventHandlers != null)
            {
                ApplicationItemEventArgs eventArgs = new ApplicationItemEventArgs(this);
                Delegate[] subscribers = m_getFilesEventHandlers.GetInvocationList();
                foreach (Delegate subscriber in subscribers)
                {
                    ApplicationItem_OnGetFilesEventDelegate d = subscriber as ApplicationItem_OnGetFilesEventDelegate;
                    d(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread changed Files. Add registers, counts and reports new files and
        /// pins them while Enabled. Remove unregisters, reports and unpins. Replace does both, and
        /// Reset only logs. For removals, callers change the enabled count and size before
        /// removing.
        /// </summary>
        protected void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // New and old items are copied into fresh lists because those lists are handed to
            // worker threads and used after this handler returns.
            ApplicationFileItemList newFiles = new ApplicationFileItemList();
            if (e.NewItems != null)
            {
                foreach (ApplicationFileItem item in e.NewItems)
                {
                    newFiles.Add(item);
                }
            }

            ApplicationFileItemList oldFiles = new ApplicationFileItemList();
            if (e.OldItems != null)
            {
                foreach (ApplicationFileItem item in e.OldItems)
                {
                    oldFiles.Add(item);
                }
            }

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (newFiles.Count != 0)
                    {
                        foreach (ApplicationFileItem appFile in newFiles)
                        {
                            // Hooks the file's enabled, pin and unpin events and hands it this
                            // item's callbacks before any pin work can start on it.
                            RegisterEventHandlers(appFile);
                            lock (m_thisLock)
                            {
                                if (appFile.Enabled)
                                {
                                    m_numEnabledFiles++;
                                }
                            }

                            // A file that already holds LBA data arrives pinned, so it counts
                            // toward progress right away. For example, adding it to 1 enabled and
                            // unpinned file gives 1 of 2, that is 50.
                            if (appFile.Enabled && (appFile.LBAData != null))
                            {
                                lock (m_thisLock)
                                {
                                    m_numPinnedFiles++;
                                }
                                if (m_numEnabledFiles == 0)
                                {
                                    PinningProgress = 0;
                                }
                                else
                                {
                                    PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
                                }
                            }

                            // Skipped while AddFiles runs, so bulk adds do not raise an event for
                            // each file.
                            if (m_fileAddedEventHandlers != null
                                && !m_DeferSerialization)
                            {
                                ApplicationItemEventArgs eventArgs = new ApplicationItemEventArgs(this, appFile);
                                Delegate[] subscribers = m_fileAddedEventHandlers.GetInvocationList();
                                foreach (Delegate subscriber in subscribers)
                                {
                                    ApplicationItem_OnAddFileEventDelegate d = subscriber as ApplicationItem_OnAddFileEventDelegate;
                                    d(this, eventArgs);
                                }
                            }
                        }

                        //
                        // Pin the new files if this appItem is enabled.
                        if (Enabled)
                        {
                            // Waits for any earlier PinAppFiles thread, then pins every file of
                            // this change on a new one. The thread that changed Files blocks
                            // during that wait.
                            InitPinAppFilesThread();
                            m_pinAppFilesThread.Start(newFiles);
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                   if (oldFiles.Count != 0)
                    {
                        foreach (ApplicationFileItem appFile in oldFiles)
                        {                            
                            // Unhooked first, so the removed file no longer moves this item's
                            // counts or progress when its own events fire.
                            UnregisterEventHandlers(appFile);
                            if (m_fileRemovedEventHandlers != null)
                            {
                                ApplicationItemEventArgs eventArgs = new ApplicationItemEventArgs(this, appFile);
                                Delegate[] subscribers = m_fileRemovedEventHandlers.GetInvocationList();
                                foreach (Delegate subscriber in subscribers)
                                {
                                    ApplicationItem_OnRemoveFileEventDelegate d = subscriber as ApplicationItem_OnRemoveFileEventDelegate;
                                    d(this, eventArgs);
                                }
                            }
                        }

                        //
                        // Unpin the removed files
                        if (Enabled)
                        {
                            // The whole batch is unpinned on a new UnpinAppFiles thread, once any
                            // earlier one has ended.
                            InitUnpinAppFilesThread();
                            m_unpinAppFilesThread.Start(oldFiles);
                        }
                    }
                    break;

                // Old items are handled as in Remove, then new items as in Add. The unpin thread
                // for the old items starts before the new items are registered and pinned.
                case NotifyCollectionChangedAction.Replace:
                    if (oldFiles.Count != 0)
                    {
                        foreach (ApplicationFileItem appFile in oldFiles)
                        {                            
                            UnregisterEventHandlers(appFile);
                            if (m_fileRemovedEventHandlers != null)
                            {
                                ApplicationItemEventArgs eventArgs = new ApplicationItemEventArgs(this, appFile);
                                Delegate[] subscribers = m_fileRemovedEventHandlers.GetInvocationList();
                                foreach (Delegate subscriber in subscribers)
                                {
                                    ApplicationItem_OnRemoveFileEventDelegate d = subscriber as ApplicationItem_OnRemoveFileEventDelegate;
                                    d(this, eventArgs);
                                }
                            }
                        }

                        //
                        // Unpin the removed files
                        if (Enabled)
                        {
                            InitUnpinAppFilesThread();
                            m_unpinAppFilesThread.Start(oldFiles);
                        }

                        if (newFiles.Count != 0)
                        {
                            foreach (ApplicationFileItem appFile in newFiles)
                            {
                                RegisterEventHandlers(appFile);
                                lock (m_thisLock)
                                {
                                    if (appFile.Enabled)
                                    {
                                        m_numEnabledFiles++;
                                    }
                                }

                                if (appFile.Enabled && (appFile.LBAData != null))
                                {
                                    lock (m_thisLock)
                                    {
                                        m_numPinnedFiles++;
                                    }
                                    if (m_numEnabledFiles == 0)
                                    {
                                        PinningProgress = 0;
                                    }
                                    else
                                    {
                                        PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
                                    }
                                }

                                // Here OnAddFileEvent is raised whatever m_DeferSerialization
                                // holds.
                                if (m_fileAddedEventHandlers != null)
                                {
                                    ApplicationItemEventArgs eventArgs = new ApplicationItemEventArgs(this, appFile);
                                    Delegate[] subscribers = m_fileAddedEventHandlers.GetInvocationList();
                                    foreach (Delegate subscriber in subscribers)
                                    {
                                        ApplicationItem_OnAddFileEventDelegate d = subscriber as ApplicationItem_OnAddFileEventDelegate;
                                        d(this, eventArgs);
                                    }
                                }
                            }

                            //
                            // Pin the new file if this appItem is enabled.
                            if (Enabled)
                            {
                                InitPinAppFilesThread();
                                m_pinAppFilesThread.Start(newFiles);
                            }
                        }
                    }
                    break;

                // A reset carries no item lists, so nothing is unhooked, recounted or unpinned;
                // only a warning is logged.
                case NotifyCollectionChangedAction.Reset:
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_WARNING,
                            "[ApplicationItem.Files_CollectionChanged] Reset case needs code!");
                    break;
            }
            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_INFO,
                string.Format("[ApplicationItem.Files_CollectionChanged] {0}: New Files count = {1}",
                    Name, Files.Count));
        }

        /// <summary>
        /// Reacts to a file's Enabled change. It refreshes the file's size from disk, adjusts the
        /// enabled count and rebuilds ActualSize from the other enabled files, then forwards the
        /// change. If this item is Enabled, it also adds the file's size and pins it, or unpins it
        /// when it is disabled and holds LBA data.
        /// </summary>
        protected void OnFileEnabledChangedEventHandler(object sender, ApplicationFileItemEventArgs e)
        {
            ApplicationFileItem appFile = e.AppFile;
            if (appFile == null)
            {
                return;
            }

            //
            // We need to make sure that the ActualSize of the file we are manipulating
            // is up-to-date before doing anything to it.
            FileInfo fileInfo = new FileInfo(appFile.Path);
            // The size is refreshed first because both the total below and any pin that follows
            // use it. A missing file gets 0.
            if (fileInfo.Exists)
            {
                if (appFile.ActualSize != Convert.ToUInt64(fileInfo.Length))
                {
                    appFile.ActualSize = Convert.ToUInt64(fileInfo.Length);
                }
            }
            else
            {
                appFile.ActualSize = 0;
            }

            if (appFile.Enabled)
            {
                lock (m_thisLock)
                {
                    m_numEnabledFiles++;
                }
                // Rebuilt from the other enabled files that exist. For example, with A=10 and B=20
                // enabled and C=5 just enabled, it becomes 30. If the item is Enabled, C's 5 is
                // added further down, giving 35.
                ActualSize = 0; 
                foreach (ApplicationFileItem otherFile in Files)
                {
                    if ((otherFile != appFile) && otherFile.Exists && otherFile.Enabled)
                    {
                        ActualSize += otherFile.ActualSize;
                    }
                }
            }
            else
            {
                lock (m_thisLock)
                {
                    if (m_numEnabledFiles != 0)
                    {
                        m_numEnabledFiles--;
                    }
                }
                // Disabling C from that state also gives 30, the sum of the other files. Nothing
                // is added back further down.
                ActualSize = 0;
                foreach (ApplicationFileItem otherFile in Files)
                {
                    if ((otherFile != appFile) && otherFile.Exists && otherFile.Enabled)
                    {
                        ActualSize += otherFile.ActualSize;
                    }
                }
            }

            // Subscribers hear about the change before any pin or unpin thread is started for the
            // file.
            if (m_fileEnabledChangedEventHandlers != null)
            {
                ApplicationFileItemEventArgs eventArgs = new ApplicationFileItemEventArgs(e.AppFile);
                Delegate[] subscribers = m_fileEnabledChangedEventHandlers.GetInvocationList();
                foreach (Delegate subscriber in subscribers)
                {
                    ApplicationFileItem_OnEnabledChangedEventDelegate d = subscriber as ApplicationFileItem_OnEnabledChangedEventDelegate;
                    d(this, eventArgs);
                }
            }

            //
            // Pin or unpin this file based on its "Enabled" state if the app is enabled.
            if (Enabled)
            {
                // File-level pin and unpin work starts only while this item is Enabled. Otherwise
                // the change is only counted.
                if (appFile.Enabled)
                {
                    ActualSize += appFile.ActualSize;
                    InitPinAppFileThread();
                    m_pinAppFileThread.Start(appFile);
                }
                else if (appFile.LBAData != null)
                {
                    // A disabled file is unpinned only if it holds LBA data, which is the mark
                    // this class uses for a pinned file.
                    InitUnpinAppFileThread();
                    m_unpinAppFileThread.Start(appFile);
                }
            }
        }

        /// <summary>
        /// Counts one more pinned file and recomputes progress, then forwards the event. For
        /// example, with 4 files enabled, successive pins take progress to 25, 50, 75 and 100, and
        /// the bar collapses at 100.
        /// </summary>
        protected void OnPinFileEventHandler(object sender, ApplicationFileItemEventArgs e)
        {
            lock (m_thisLock)
            {
                m_numPinnedFiles++;
            }
            if (m_numEnabledFiles == 0)
            {
                PinningProgress = 0;
            }
            else
            {
                PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
            }

            // The count and progress have already changed even when the event carries no file.
            // Only the forwarding is skipped.
            ApplicationFileItem appFile = e.AppFile;
            if (appFile == null)
            {
                return;
            }

            if (m_filePinnedEventHandlers != null)
            {
                ApplicationFileItemEventArgs eventArgs = new ApplicationFileItemEventArgs(appFile);
                Delegate[] subscribers = m_filePinnedEventHandlers.GetInvocationList();
                foreach (Delegate subscriber in subscribers)
                {
                    ApplicationFileItem_OnPinEventDelegate d = subscriber as ApplicationFileItem_OnPinEventDelegate;
                    d(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Mirror of the pin handler. It counts one pinned file fewer, floored at zero, then
        /// recomputes progress and forwards the event.
        /// </summary>
        protected void OnUnpinFileEventHandler(object sender, ApplicationFileItemEventArgs e)
        {
            lock (m_thisLock)
            {
                if (m_numPinnedFiles != 0)
                {
                    m_numPinnedFiles--;
                }
                else
                {
                    m_numPinnedFiles = 0;
                }
            }
            if (m_numEnabledFiles == 0)
            {
                PinningProgress = 0;
            }
            else
            {
                PinningProgress = (uint)(((float)m_numPinnedFiles / (float)m_numEnabledFiles) * 100);
            }

            ApplicationFileItem appFile = e.AppFile;
            if (appFile == null)
            {
                return;
            }

            if (m_fileUnpinnedEventHandlers != null)
            {
                ApplicationFileItemEventArgs eventArgs = new ApplicationFileItemEventArgs(appFile);
                Delegate[] subscribers = m_fileUnpinnedEventHandlers.GetInvocationList();
                foreach (Delegate subscriber in subscribers)
                {
                    ApplicationFileItem_OnUnpinEventDelegate d = subscriber as ApplicationFileItem_OnUnpinEventDelegate;
                    d(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Hooks this item to a file and hands it the current callbacks. Any exception is logged
        /// and returned as ExceptionOccured rather than thrown.
        /// </summary>
        private SmartPinError RegisterEventHandlers(ApplicationFileItem appFile)
        {
            SmartPinError status = SmartPinError.Status_Success;
            try
            {
                appFile.OnEnabledChangedEvent += OnFileEnabledChangedEventHandler;
                appFile.OnPinEvent += OnPinFileEventHandler;
                appFile.OnUnpinEvent += OnUnpinFileEventHandler;
                appFile.SafeToUnpinCallback = SafeToUnpinCallback;
                appFile.IsFilePinnedCallback = IsFilePinnedCallback;
            }
            catch (Exception ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                        string.Format("[ApplicationItem.RegisterEventHandlers] Exception: {0} (type ({1})", ex.Message, ex.GetType().ToString())
                        );
                status = SmartPinError.Status_Error_ExceptionOccured;
            }

            return status;
        }

        /// <summary>
        /// Undoes RegisterEventHandlers and clears both callbacks, so a removed file no longer
        /// calls back into this item.
        /// </summary>
        private SmartPinError UnregisterEventHandlers(ApplicationFileItem appFile)
        {
            SmartPinError status = SmartPinError.Status_Success;
            try
            {
                appFile.OnEnabledChangedEvent -= OnFileEnabledChangedEventHandler;
                appFile.OnPinEvent -= OnPinFileEventHandler;
                appFile.OnUnpinEvent -= OnUnpinFileEventHandler;
                appFile.SafeToUnpinCallback = null;
                appFile.IsFilePinnedCallback = null;
            }
            catch (Exception ex)
            {
               DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR,
                        string.Format("[ApplicationItem.UnregisterEventHandlers] Exception: {0} (type ({1})", ex.Message, ex.GetType().ToString())
                        );
                status = SmartPinError.Status_Error_ExceptionOccured;
            }

            return status;
        }

        /// <summary>
        /// Builds a WPF bitmap from the executable's associated icon. It uses the system
        /// application icon when the path is null or missing.
        /// </summary>
        private static BitmapSource GetApplicationIcon(string appPath)
        {
            System.Drawing.Icon icon = null;

            if (File.Exists(appPath))
            {
                icon = System.Drawing.Icon.ExtractAssociatedIcon(appPath);
            }
            else
            {
                icon = System.Drawing.SystemIcons.Application;
            }

            // The icon goes through a GDI bitmap handle because CreateBitmapSourceFromHBitmap
            // takes an HBITMAP. GetHbitmap creates a new GDI object, which must be freed with
            // DeleteObject.
            System.Drawing.Bitmap bitmap = icon.ToBitmap();
            IntPtr bitmapHandle = bitmap.GetHbitmap();

            BitmapSizeOptions bitmapSizeOptions = BitmapSizeOptions.FromEmptyOptions();

            BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmapHandle, IntPtr.Zero, System.Windows.Int32Rect.Empty, bitmapSizeOptions);

            // The BitmapSource holds its own copy of the pixels, so the GDI bitmap, the bitmap and
            // the extracted icon are released. The shared system icon is left alone.
            DeleteObject(bitmapHandle);
            bitmap.Dispose();
            if (!object.ReferenceEquals(icon, System.Drawing.SystemIcons.Application))
            {
                icon.Dispose();
            }
            return bitmapSource;
        }

        /// <summary>
        /// GDI function that frees the handle made by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Body of the single-file pin thread started by the enabled-change handler. It returns
        /// early on a cancel; otherwise it pins under the mutex. A file that cannot be pinned is
        /// taken out of the counts and disabled, and an unexpected exception also raises
        /// OnPinFailureEvent for that one file.
        /// </summary>
        private void PinAppFile(object obj)
        {
            try
            {
                ApplicationFileItem appFile = obj as ApplicationFileItem;
                if (appFile == null)
                {
                    return;
                }

                // Checked both before and after waiting for the mutex, because a cancel may be
                // signalled while this thread waits.
                if (m_exitThreadEvent.WaitOne(0, false))
                {
                    return;
                }

                m_appItemMutex.WaitOne();

                try
                {
                    //
                    // Pin
                    try
                    {
                        if (m_exitThreadEvent.WaitOne(0, false))
                        {
                            return;
                        }
                        // File.Exists is checked on disk here rather than trusting the file's own
                        // Exists property.
                        if (File.Exists(appFile.Path))
                        {
                            appFile.Pin();
                        }
                        else
                        {
                            //
                            // File may have been deleted. Get rid of it.
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //
                        // This file will not be pinned,
                        //  so we need to remove it from the ActualSize.
                        if (appFile.LBAData == null)
                        {
                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }
                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            if (appFile.Enabled)
                            {
                                appFile.Enabled = false;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        //
                        // This file will not be pinned,
                        //  so we need to remove it from the ActualSize.
                        if (appFile.LBAData == null)
                        {
                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }
                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            if (appFile.Enabled)
                            {
                                appFile.Enabled = false;
                            }
                        }
                    }
                    catch (NullReferenceException)
                    {
                        //
                        // This file will not be pinned,
                        //  so we need to remove it from the ActualSize.
                        if (appFile.LBAData == null)
                        {
                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }
                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            if (appFile.Enabled)
                            {
                                appFile.Enabled = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions take the file out of the counts even if it holds
                        // LBA data. The failure event is raised while the mutex is still held.
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.PinAppFile] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                                ));
                        lock (m_thisLock)
                        {
                            if (m_numEnabledFiles != 0)
                            {
                                m_numEnabledFiles--;
                            }
                        }
                        if (ActualSize >= appFile.ActualSize)
                        {
                            ActualSize -= appFile.ActualSize;
                        }
                        OnPropertyChanged("DisplaySize");
                        if (appFile.Enabled)
                        {
                            appFile.Enabled = false;
                        }

                        if (m_pinFailureEventHandlers != null)
                        {
                            ApplicationFileItemList failedFile = new ApplicationFileItemList();
                            failedFile.Add(appFile);
                            ApplicationItemFailureEventArgs failureArgs = new ApplicationItemFailureEventArgs(failedFile);
                            Delegate[] subscribers = m_pinFailureEventHandlers.GetInvocationList();

                            foreach (Delegate subscriber in subscribers)
                            {
                                ApplicationItem_OnPinFailureEventDelegate d = subscriber as ApplicationItem_OnPinFailureEventDelegate;
                                d(this, failureArgs);
                            }
                        }
                    }
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }
            }
            catch (ThreadAbortException ex)
            {
                // An abort from CancelAllOperations lands here and is only logged. The runtime
                // raises it again at the end of this block, so the thread still ends.
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.PinAppFile] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString())
                        );
            }
        }

        /// <summary>
        /// Body of the batch pin thread that Files_CollectionChanged starts with the added files.
        /// Each file is handled as in PinAppFile, but failures are gathered and reported once,
        /// after the mutex is released.
        /// </summary>
        private void PinAppFiles(object obj)
        {
            try
            {
                ApplicationFileItemList newFiles = obj as ApplicationFileItemList;
                if (newFiles == null)
                {
                    return;
                }

                ApplicationFileItemList failedFiles = new ApplicationFileItemList();
                if (m_exitThreadEvent.WaitOne(0, false))
                {
                    return;
                }

                m_appItemMutex.WaitOne();

                try
                {
                    foreach (ApplicationFileItem appFile in newFiles)
                    {
                        if (m_exitThreadEvent.WaitOne(0, false))
                        {
                            return;
                        }
                        try
                        {
                            // Uses the file's Exists property. Files it reports as absent are
                            // skipped with no change to the counts.
                            if (appFile.Exists)
                            {
                                appFile.Pin();
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            //
                            // This file will not be pinned,
                            //  so we need to remove it from the ActualSize.
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }
                        }
                        catch (ArgumentException)
                        {
                            //
                            // This file will not be pinned,
                            //  so we need to remove it from the ActualSize.
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }
                        }
                        catch (NullReferenceException)
                        {
                            //
                            // This file will not be pinned,
                            //  so we need to remove it from the ActualSize.
                            if (appFile.LBAData == null)
                            {
                                lock (m_thisLock)
                                {
                                    if (m_numEnabledFiles != 0)
                                    {
                                        m_numEnabledFiles--;
                                    }
                                }
                                if (ActualSize >= appFile.ActualSize)
                                {
                                    ActualSize -= appFile.ActualSize;
                                }
                                if (appFile.Enabled)
                                {
                                    appFile.Enabled = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                    string.Format("[ApplicationItem.PinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString())
                                    );
                            lock (m_thisLock)
                            {
                                if (m_numEnabledFiles != 0)
                                {
                                    m_numEnabledFiles--;
                                }
                            }
                            if (ActualSize >= appFile.ActualSize)
                            {
                                ActualSize -= appFile.ActualSize;
                            }
                            if (appFile.Enabled)
                            {
                                appFile.Enabled = false;
                            }
                            failedFiles.Add(appFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside the per-file handling, so the thread ends
                    // without an unhandled exception after the finally releases the mutex.
                    DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                            string.Format("[ApplicationItem.PinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString())
                            );
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }


                // Raised outside the mutex. Only files from the general per-file catch are listed.
                if ((failedFiles.Count != 0)
                    && (m_pinFailureEventHandlers != null))
                {
                    ApplicationItemFailureEventArgs failureArgs =
                        new ApplicationItemFailureEventArgs(failedFiles);
                    Delegate[] subscribers = m_pinFailureEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnPinFailureEventDelegate d =
                            subscriber as ApplicationItem_OnPinFailureEventDelegate;
                        d(this, failureArgs);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.PinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
            }
        }

        /// <summary>
        /// Body of the single-file unpin thread. Expected exception types are ignored; any other is
        /// logged and reported through OnUnpinFailureEvent for that one file. Counts are not
        /// changed here, because the unpin event handler lowers the pinned count.
        /// </summary>
        private void UnpinAppFile(object obj)
        {
            try
            {
                ApplicationFileItem appFile = obj as ApplicationFileItem;
                if (appFile == null)
                {
                    return;
                }

                if (m_exitThreadEvent.WaitOne(0, false))
                {
                    return;
                }

                m_appItemMutex.WaitOne();

                try
                {
                    //
                    // Unpin
                    try
                    {
                        // A cancel signalled while this thread waited for the mutex is honoured
                        // before any unpin starts.
                        if (m_exitThreadEvent.WaitOne(0, false))
                        {
                            return;
                        }
                        appFile.Unpin();
                    }
                    catch (InvalidOperationException)
                    {
                        //
                        // Nothing to do if no pin took place or file cannot be pinned.
                    }
                    catch (ArgumentException)
                    {
                        //
                        // Nothing to do if no pin took place or file cannot be pinned.
                    }
                    catch (NullReferenceException)
                    {
                        //
                        // Nothing to do if no pin took place or file cannot be pinned.
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.UnpinAppFile] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                                ));
                        if (m_unpinFailureEventHandlers != null)
                        {
                            ApplicationFileItemList failedFile = new ApplicationFileItemList();
                            failedFile.Add(appFile);
                            ApplicationItemFailureEventArgs failureArgs = new ApplicationItemFailureEventArgs(failedFile);
                            Delegate[] subscribers = m_unpinFailureEventHandlers.GetInvocationList();

                            foreach (Delegate subscriber in subscribers)
                            {
                                ApplicationItem_OnUnpinFailureEventDelegate d = subscriber as ApplicationItem_OnUnpinFailureEventDelegate;
                                d(this, failureArgs);
                            }
                        }
                    }
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }
            }
            catch (ThreadAbortException ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.UnpinAppFile] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
            }
        }

        /// <summary>
        /// Body of the batch unpin thread, started for removed or replaced files. Every exception
        /// for a file adds it to the failure list, which is reported once after the mutex is
        /// released.
        /// </summary>
        private void UnpinAppFiles(object obj)
        {
            try
            {
                ApplicationFileItemList filesToRemove = obj as ApplicationFileItemList;
                if (filesToRemove == null)
                {
                    return;
                }

                ApplicationFileItemList failedFiles = new ApplicationFileItemList();
                if (m_exitThreadEvent.WaitOne(0, false))
                {
                    return;
                }

                m_appItemMutex.WaitOne();

                try
                {
                    //
                    // Unpin all the files that were selected by the user to get removed.
                    try
                    {
                        foreach (ApplicationFileItem appFile in filesToRemove)
                        {
                            if (m_exitThreadEvent.WaitOne(0, false))
                            {
                                return;
                            }
                            try
                            {
                                // Each file is unpinned on its own, so one failure does not stop
                                // the rest of the batch.
                                appFile.Unpin();
                            }
                            catch (Exception ex)
                            {
                                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                        string.Format("[ApplicationItem.UnpinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                                        ));
                                failedFiles.Add(appFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                                string.Format("[ApplicationItem.UnpinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString())
                                );
                    }
                }
                finally
                {
                    m_appItemMutex.ReleaseMutex();
                }

                if ((failedFiles.Count != 0)
                    && (m_unpinFailureEventHandlers != null))
                {
                    ApplicationItemFailureEventArgs failureArgs =
                        new ApplicationItemFailureEventArgs(failedFiles);
                    Delegate[] subscribers = m_unpinFailureEventHandlers.GetInvocationList();

                    foreach (Delegate subscriber in subscribers)
                    {
                        ApplicationItem_OnUnpinFailureEventDelegate d = subscriber as ApplicationItem_OnUnpinFailureEventDelegate;
                        d(this, failureArgs);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                DebugTraces.Print(DEBUG_PRINT_LEVEL.DBG_LEVEL_ERROR, 
                        string.Format("[ApplicationItem.UnpinAppFiles] Exception: {0} (type {1})", ex.Message, ex.GetType().ToString()
                        ));
            }
        }

        /// <summary>
        /// Waits for a running scan before replacing the slot, so this call can block.
        /// </summary>
        private void InitGetAppFilesThread()
        {
            if ((m_getFilesThread != null) && (m_getFilesThread.IsAlive))
            {
                m_getFilesThread.Join();
            }

            lock (m_thisLock)
            {
                m_getFilesThread = new Thread(new ThreadStart(GetAppFiles));
                m_getFilesThread.Name = "GetAppFiles Thread";
                // A background thread, so a scan does not keep the process alive on exit.
                m_getFilesThread.IsBackground = true;
            }
        }

        private void InitPinAppFilesThread()
        {
            if ((m_pinAppFilesThread != null) && (m_pinAppFilesThread.IsAlive))
            {
                m_pinAppFilesThread.Join();
            }

            lock (m_thisLock)
            {
                m_pinAppFilesThread = new Thread(new ParameterizedThreadStart(PinAppFiles));
                m_pinAppFilesThread.Name = "PinAppFiles Thread";
                // A foreground thread, like the other pin and unpin workers, so the process waits
                // for a running pass to finish before it exits.
                m_pinAppFilesThread.IsBackground = false;
            }
        }

        private void InitUnpinAppFilesThread()
        {
            if ((m_unpinAppFilesThread != null) && (m_unpinAppFilesThread.IsAlive))
            {
                m_unpinAppFilesThread.Join();
            }

            lock (m_thisLock)
            {
                m_unpinAppFilesThread = new Thread(new ParameterizedThreadStart(UnpinAppFiles));
                m_unpinAppFilesThread.Name = "UnpinAppFiles Thread";
                m_unpinAppFilesThread.IsBackground = false;
            }
        }

        private void InitPinAppFileThread()
        {
            if ((m_pinAppFileThread != null) && (m_pinAppFileThread.IsAlive))
            {
                m_pinAppFileThread.Join();
            }

            lock (m_thisLock)
            {
                m_pinAppFileThread = new Thread(new ParameterizedThreadStart(PinAppFile));
                m_pinAppFileThread.Name = "PinAppFile Thread";
                m_pinAppFileThread.IsBackground = false;
            }
        }

        private void InitUnpinAppFileThread()
        {
            if ((m_unpinAppFileThread != null) && (m_unpinAppFileThread.IsAlive))
            {
                m_unpinAppFileThread.Join();
            }

            lock (m_thisLock)
            {
                m_unpinAppFileThread = new Thread(new ParameterizedThreadStart(UnpinAppFile));
                m_unpinAppFileThread.Name = "UnpinAppFile Thread";
                m_unpinAppFileThread.IsBackground = false;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// The field behind the event is excluded from binary serialization, so subscribers are not
        /// written out with the item.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local first, so an unsubscribe on another thread between the
        /// check and the call cannot leave it null.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region IEqualityOperators
        /// <summary>
        /// Two items are equal when their types match and their names and application paths match
        /// ignoring case. Files, size and state are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ApplicationItem appItem = obj as ApplicationItem;
            if ((object)appItem == null)
            {
                return false;
            }

            return ((m_type == appItem.m_type) &&
                    (string.Compare(m_name, appItem.m_name, true) == 0) &&
                    (string.Compare(m_appPath, appItem.m_appPath, true) == 0));
        }

        public override int GetHashCode()
        {
            // Only Application items include the path in the hash. Names and paths are hashed
            // ignoring case, as Equals compares them.
            if (m_type == ApplicationItemType.Application)
            {
                return (m_type.GetHashCode() ^ StringComparer.CurrentCultureIgnoreCase.GetHashCode(m_name) ^
                        StringComparer.CurrentCultureIgnoreCase.GetHashCode(m_appPath));
            }
            else
            {
                // For example, custom sets named "Docs" and "DOCS" with different paths are
                // unequal but share this hash. That is allowed, because equal items still always
                // hash alike.
                return (m_type.GetHashCode() ^ StringComparer.CurrentCultureIgnoreCase.GetHashCode(m_name));
            }
        }

        /// <summary>
        /// The reference check comes first, which also makes two nulls equal. Otherwise the same
        /// fields as Equals are compared, so == and Equals agree.
        /// </summary>
        public static bool operator ==(ApplicationItem item1, ApplicationItem item2)
        {
            if (Object.ReferenceEquals(item1, item2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)item1 == null) || ((object)item2 == null))
            {
                return false;
            }

            return ((item1.m_type == item2.m_type) &&
                    (string.Compare(item1.m_name, item2.m_name, true) == 0) &&
                    (string.Compare(item1.m_appPath, item2.m_appPath, true) == 0));
        }

        /// <summary>
        /// Defined through ==, so the two operators never disagree.
        /// </summary>
        public static bool operator !=(ApplicationItem item1, ApplicationItem item2)
        {
            return !(item1 == item2);
        }
        #endregion
    }
}
