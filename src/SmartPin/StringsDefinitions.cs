#region File Header
/*
 FILENAME:       StringsDefinitions.cs

 PURPOSE:        Holds all strings for the Profile Object 

 FUNCTIONS:      There are no class member functions in this class

*/
#endregion File Header

using System;

namespace Intel.SmartPin
{
    /// <summary>
    /// Summary description for StringsDefinitions.
    /// </summary> 
    public static class StringsDefinitions
    {
        #region Strings definitions

        //
        //
        //  Application File Item properties
        //
        //

        /// <summary>
        /// Name of the string that holds mutex for the file item.
        /// </summary>
        public const string propertyAppFileItemMutex = "AppFileItemMutex";

        /// <summary>
        /// Name of the property that holds the disk space for the file on the disk. 
        /// </summary>
        public const string propertyActualSize = "ActualSize"; // on the disk

        /// <summary>
        /// Name of the property that holds the size of the file that is displayed to the user.
        /// </summary>
        public const string propertyDisplaySize = "DisplaySize"; // file size that is displayed to a user

        /// <summary>
        /// Name of the property that holds the size of the data with which file listed in DisplaySize needs to be displayed to the user.
        /// </summary>
        public const string propertyDisplaySizeUnits = "DisplaySizeUnits";

        /// <summary>
        /// Name of the property that holds hexadecimal data which uniquely identifies file on the disk.
        /// </summary>
        public const string propertyhexBinary = "hexBinary";

        /// <summary>
        /// Name of the property that holds Logical Block Address (LBA) re/-assignments made per file.
        /// </summary>
        public const string propertyLBAData = "LBAData";

        /// <summary>
        /// Name of the property that holds full file path.
        /// </summary>
        public const string propertyPath = "Path";

        /// <summary>
        /// Name of the property that holds file name.
        /// </summary>
        public const string propertyName = "Name";

        /// <summary>
        /// Name of the property that holds file type of the file.
        /// </summary>
        public const string propertyType = "Type";

        /// <summary>
        /// Name of the property that holds state of the file in Pinned (true)  or Unpinned (false) state.
        /// </summary>
        public const string propertyEnabled = "Enabled";

        /// <summary>
        /// Numeric value that shows how many different ApplicationItem's objects pinned the file.
        /// </summary>
        public const string propertyRefCount = "RefCount";


        //
        //
        //  Application Item properties
        //
        //

        /// <summary>
        /// Name of the property that holds percent of used entries out of all pin-able entries which can be used to pin date of the file(s) that belongs to the Application Item.
        /// </summary>
        public const string propertyPercentFull = "PercentFull";

        /// <summary>
        /// Name of the property that holds status of the Application Item - pinned or un-pinned (don't need to be pinned).
        /// </summary>
        public const string propertyPinnedSize = "PinnedSize";

        /// <summary>
        /// Name of the property that holds full path to the application executable.
        /// </summary>
        public const string propertyApplicationPath = "ApplicationPath"; 

        /// <summary>
        /// Name of the property that holds full path to the location where application executable can be found.
        /// </summary>
        public const string propertyWorkingPath = "WorkingPath";

        /// <summary>
        /// Name of the property that holds size on the disk that is pinned by this Application Item.
        /// </summary>
        public const string propertySize = "Size";

        /// <summary>
        /// Name of the property that holds list of the files that belongs to the Application Item.
        /// </summary>
        public const string propertyFiles = "Files";

        /// <summary>
        /// Name of the property that holds the icon for the file that can be visualized in the user's interface (data is held is a string, that needs to be converted to icon).
        /// </summary>
        public const string propertyApplicationIcon = "ApplicationIcon";

        /// <summary>
        /// Numeric value that holds pin completeness status in percents.
        /// </summary>
        public const string propertyPinningProgress = "PinningProgress";

        /// <summary>
        /// Name of the property that holds the visibility state of the ProgressBar component object.
        /// </summary>
        public const string propertyPinningProgressVisibility = "PinningProgressVisibility";


        //
        //
        //  Profile properties
        //
        //

        /// <summary>
        /// Name of the property that holds the profile information, such as its name, path to the obejct, description, author's name, date of the last profile modification, its version.
        /// </summary>
        public const string propertyProfileInfo = "ProfileInfo";

        /// <summary>
        /// Name of the property that holds an Application Items which are part of this profile.
        /// </summary>
        public const string propertyApplications = "Applications";


        //
        //
        //  Profile Helper properties
        //
        //

        /// <summary>
        /// Name of the property that holds path to the location where the profiles are stored.
        /// </summary>
        public const string propertyProfilesLocation = "ProfilesLocation";

        /// <summary>
        /// Name of the property that holds the list of all existing profiles in the location.
        /// </summary>
        public const string propertyAvailableProfiles = "AvailableProfiles";

        /// <summary>
        /// Name of the property holds the list of all currently opened profiles.
        /// </summary>
        public const string propertyCurrentProfile = "CurrentProfile";


        //
        //
        //  Custom File Set
        //
        //

        /// <summary>
        /// Name of the property holds the list of all names of the Custom File Set objects.
        /// </summary>
        public const string propertyCustomFileSetNames = "CustomFileSetNames";

        /// <summary>
        /// Name of the property holds the list of the Custom File Set objects.
        /// </summary>
        public const string propertyCustomFileSets = "CustomFileSets";


        //
        //
        //  Automation
        //
        //

        /// <summary>
        /// Name of the property that holds the automation name for this class.
        /// </summary>
        public const string propertyAutomationName = "AutomationName";

        #endregion Strings definitions
    }
}
