#region File Header
/*
 FILENAME:       Profile.cs
                                                           
 PURPOSE:        Defines the delegates and enums that are used by the Pinning Profile Object.

*/
#endregion File Header

using System;
using System.IO;

using System.Xml.Serialization;


using Intel.SmartPin.ErrorCodes;

namespace Intel.SmartPinLib.ProfileManager
{
    #region Delegates definitions

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnPin event.
    /// </summary>
    /// <param name="applicationitem">All data that corresponds to the Application Item object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the Application Item object which raised the event. That is for an event status creation/initialization. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnPinEventDelegate(Object sender, ApplicationItemEventArgs e);
    
    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnPinFailure event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem_ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for the event status pinning and error code. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnPinFailureEventDelegate(Object sender, ApplicationItemFailureEventArgs e);

     /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnUnpin event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem_ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for an event status Unpining and error code. Error code from the ErrorCodes enum.</param> 
    public delegate void ApplicationItem_OnUnpinEventDelegate(Object sender, ApplicationItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnUnpinFailure event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem_ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for an event status unpinFailure and error code. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnUnpinFailureEventDelegate(Object sender, ApplicationItemFailureEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnGetFiles event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for an event status initialization and error code. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnGetFilesEventDelegate(Object sender, ApplicationItemEventArgs e);
      
    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnAddFile event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem_ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for an event status finished and error code. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnAddFileEventDelegate(Object sender, ApplicationItemEventArgs e);
    
     /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnRemoveFile event.
    /// </summary>
    /// <param name="applicationitem">ApplicationItem_ApplicationItem object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ApplicationItem object which raised the event. That is for an event status initialization and error code. Error code from the ErrorCodes enum.</param>
    public delegate void ApplicationItem_OnRemoveFileEventDelegate(Object sender, ApplicationItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the variables and procedure that will evaluate file against pin-ability criteria - specific to Application Item object.
    /// </summary>
    /// <param name="appFile">ApplicationFileItem object on which pin-ability evaluation should be performed.</param>
    /// <returns>
    /// Returns matrix of bytes that describes file's state:
    /// byte[0] - LBA pinned
    /// byte[1] - LBA unpinned
    /// byte[2] - LBA defective
    /// byte[3] - LBA reserved
    /// byte[4] - LBA possible
    /// </returns>
    public delegate byte[] ProfileItemIsFilePinnedDelegate(ApplicationFileItem appFile);

    /// <summary>
    /// This delegate defines specific behavior of the ApplicationFileItem class which is used to verify if the referenced file can be unpinned. 
    /// </summary>
    /// <param name="appFile">Application File Item for which the un-pinning evaluation should be performed.</param>
    /// <returns>
    /// True - if Application File Item can be unpinned
    /// False - if Application File Item is used by another Application Item object and shouldn't be unpinned
    /// </returns>
    public delegate bool ProfileItemSafeToUnpinFileDelegate(ApplicationFileItem appFile);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnPin event.
    /// </summary>
    /// <param name="profileItem">Profile object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ProfileItem object which raised the event.</param>    
    public delegate void ProfileItem_OnPinEventDelegate(Object sender, ProfileItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnUnpin event.
    /// </summary>
    /// <param name="profileItem">Profile object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ProfileItem object which raised the event.</param>   
    public delegate void ProfileItem_OnUnpinEventDelegate(Object sender, ProfileItemEventArgs e);

    /// <summary>
    /// This delegate defines viewof the event handler that implements ApplicationItem_OnUpdateComplete event.
    /// </summary>
    /// <param name="profileItem">Profile object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ProfileItem object which raised the event.</param>   
    public delegate void ProfileItem_OnUpdateCompleteEventDelegate(Object sender, ProfileItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnAddAppItem event.
    /// </summary>
    /// <param name="profileItem">Profile object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ProfileItem object which raised the event.</param>   
    public delegate void ProfileItem_OnAddAppItemEventDelegate(Object sender, ProfileItemEventArgs e);
    
    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationItem_OnRemoveAppItem event.
    /// </summary>
    /// <param name="profileItem">Profile object that raised the event.</param>
    /// <param name="e">Event arguments that provide current status of the ProfileItem object which raised the event.</param>   
    public delegate void ProfileItem_OnRemoveAppItemEventDelegate(Object sender, ProfileItemEventArgs e);
    
    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationFileItem_OnChangedEnabled event.
    /// </summary>
    /// <param name="profileItem">Application File Item object that raised the event.</param>
    /// <param name="e">Event arguments that provide new value for the Enabled property, as well as an error code returned by the Application File Item for setting a new value of the Enabled property.</param>
    public delegate void ApplicationFileItem_OnEnabledChangedEventDelegate(Object sender, ApplicationFileItemEventArgs e);
    
    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationFileItem_OnPin event.
    /// </summary>
    /// <param name="sender">Application File Item object that raised the event</param>
    /// <param name="e">Event arguments that provide information about an error code returned by the Application File Item after pinning attempt.</param>
    public delegate void ApplicationFileItem_OnPinEventDelegate(Object sender, ApplicationFileItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ApplicationFileItem_OnUnpin event.
    /// </summary>
    /// <param name="sender">Application File Item object that raised the event</param>
    /// <param name="e">Event arguments that provide information about an error code returned by the Application File Item after unpinning attempt.</param>
    public delegate void ApplicationFileItem_OnUnpinEventDelegate(Object sender, ApplicationFileItemEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ProfileManager_OnOpenError event.
    /// </summary>
    /// <param name="sender">ProfileManager object that raised the event</param>
    /// <param name="e">Event arguments that provide information about an error code returned by the ProfileManager after opening the profile.</param>
    public delegate void ProfileManager_OnOpenErrorEventDelegate(Object sender, ProfileManagerErrorEventArgs e);

    /// <summary>
    /// This delegate defines view of the event handler that implements ProfileManager_OnSaveError event.
    /// </summary>
    /// <param name="sender">ProfileManager object that raised the event</param>
    /// <param name="e">Event arguments that provide information about an error code returned by the ProfileManager after saving the profile.</param>
    public delegate void ProfileManager_OnSaveErrorEventDelegate(Object sender, ProfileManagerErrorEventArgs e);

    #endregion Delegates definitions

    #region Enums definitions

    /// <summary>
    /// Enum that describe visibility state for a ProgressBar component object.
    /// </summary>
    [Serializable]
    public enum ProgressVisibility
    {
        /// <summary>
        /// These values are implicit, 0 through 3. The enum is Serializable, so reordering or
        /// inserting members changes the numbers that existing serialized data maps to.
        /// </summary>
        Visible,
        Hidden,
        Collapsed,
        /// <summary>
        /// None is the last member and has the value 3. It is not a zero default, so a
        /// default-initialized ProgressVisibility is Visible.
        /// </summary>
        None
    }

    /// <summary>
    /// Defines the name of the internally used types by the Profile Objects.
    /// </summary>
    [Serializable]
    public enum ApplicationItemType
    {
        /// <summary>
        /// Corresponds to an typeless object on the Application Item level that is not used by the Profile.
        /// </summary>
        Application, 
        
        /// <summary>
        /// Corresponds to an object that is of the type Custom File Set.
        /// </summary>
        CustomFileSet
    }
    #endregion Enums definitions
}
