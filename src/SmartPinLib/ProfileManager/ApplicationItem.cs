using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Intel.SmartPinLib.ProfileManager
{
	/// <summary>
	/// Collection of App Item Object
	/// </summary>
	public class ApplicationItemList:ObservableCollection<ApplicationItem>
	{
		public ApplicationItemList() : base() { }

		/// <summary>
		/// Copies the elements of the given list into a new collection. Later adds or removes on
		/// either list do not show in the other and raise no events on it. The items themselves are
		/// shared. A null argument throws before the base constructor runs, because Items is read
		/// on it.
		/// </summary>
		public ApplicationItemList(ApplicationItemList applicationItemList)
			: base(applicationItemList.Items)
        { }
    }

    /// <summary>
    /// App Item Event Arguments
    /// </summary>
    public class ApplicationItemEventArgs : EventArgs
    {
		/// <summary>
		/// Data object for the application item
		/// </summary>
		private ApplicationItem m_appItem;
		/// <summary>
		/// Data object for the application file item
		/// </summary>
		private ApplicationFileItem m_appFile;

		/// <summary>
		/// Constructor
		/// </summary>
		public ApplicationItemEventArgs()
		{
			// Both fields already start null. The other constructors chain here, so each one
			// starts with no application and no file before its own values are set.
			this.m_appItem = null;
			this.m_appFile = null;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="app">Application item</param>
		public ApplicationItemEventArgs(ApplicationItem app)
			: this()
		{
			// AppFile stays null, so handlers must check it before use when only an application is
			// reported.
			this.App = app;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="app">Application item</param>
		/// <param name="appFile">Application file object</param>
		public ApplicationItemEventArgs(ApplicationItem app, ApplicationFileItem appFile)
			: this()
		{
			this.App = app;
			this.AppFile = appFile;
		}

		/// <summary>
		/// Get or set application item data
		/// </summary>
		public ApplicationItem App
		{
			get { return m_appItem; }
			set { m_appItem = value; }
		}

		/// <summary>
		/// Get or set application file item data
		/// </summary>
		public ApplicationFileItem AppFile
		{
			get { return m_appFile; }
			set { m_appFile = value; }
		}
    }

    /// <summary>
    /// App Item Failure Event Arguments
    /// </summary>
    public class ApplicationItemFailureEventArgs : EventArgs
    {
        /// <summary>
        /// Data Object for the application files
        /// </summary>
        private ApplicationFileItemList m_appFiles = new ApplicationFileItemList();

		/// <summary>
		/// Constructor
		/// </summary>
		public ApplicationItemFailureEventArgs()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="appFiles">Application files object</param>
		public ApplicationItemFailureEventArgs(ApplicationFileItemList appFiles)
		{
			// This replaces the empty default list with the caller's list. A null argument leaves
			// AppFiles null, so handlers cannot rely on a non-null list.
			this.AppFiles = appFiles;
		}

		/// <summary>
		///Get or set application files data
		/// </summary>
		public ApplicationFileItemList AppFiles
		{
			get { return m_appFiles; }
			set { m_appFiles = value; }
		}
    }

    /// <summary>
	/// Exception during app pinning operation 
	/// </summary>
	public class ApplicationItemPinException : System.Exception
	{
		/// <summary>
		/// Type of the application item
		/// </summary>
		private ApplicationItemType m_type;

		/// <summary>
		/// Name of the application item
		/// </summary>
		private string m_name;

		/// <summary>
		/// Data Object for application files
		/// </summary>
		private ApplicationFileItemList m_files = new ApplicationFileItemList();

		/// <summary>
		/// Constructor
		/// </summary>
		public ApplicationItemPinException()
			: base()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed with exception</param>
		public ApplicationItemPinException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed with exception</param>
		/// <param name="innerException">Inner exception values</param>
		public ApplicationItemPinException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Streaming context</param>
		protected ApplicationItemPinException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed</param>
		/// <param name="type">Type of the application item</param>
		/// <param name="name">Name of the application item</param>
		/// <param name="files">Application files object</param>
		public ApplicationItemPinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files)
			: base(message)
		{
			// Files is assigned as given, so a null argument replaces the empty default list with
			// null.
			this.Type = type;
			this.Name = name;
			this.Files = files;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed</param>
		/// <param name="type">Type of the application item</param>
		/// <param name="name">Name of the application item</param>
		/// <param name="files">Application file object</param>
		/// <param name="innerException">Inner exception values</param>
		public ApplicationItemPinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files, Exception innerException)
			: base(message, innerException)
		{
			this.Type = type;
			this.Name = name;
			this.Files = files;
		}

		/// <summary>
		/// Get or set type of the application item
		/// </summary>
		public ApplicationItemType Type
		{
			// Unlike the unpin exception, no constructor here sets a default type. Unless Type is
			// assigned, it holds the enum's zero value.
			get { return m_type; }
			set { m_type = value; }
		}

		/// <summary>
		/// Get or set name of the application item
		/// </summary>
		public string Name
		{
			// This stays null for every constructor that takes no name.
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Get or set application file item data
		/// </summary>
		public ApplicationFileItemList Files
		{
			get { return m_files; }
			set { m_files = value; }
		}
	}

    /// <summary>
	/// Exception during app unpinning operation 
	/// </summary>
	public class ApplicationItemUnpinException : System.Exception
	{
		/// <summary>
		/// Type of the application item
		/// </summary>
		private ApplicationItemType m_type;

		/// <summary>
		/// Name of the application item
		/// </summary>
		private string m_name;

		/// <summary>
		/// Application files object
		/// </summary>
		private ApplicationFileItemList m_files;

		/// <summary>
		/// Constructor
		/// </summary>
		public ApplicationItemUnpinException() : base()
		{
			// m_files has no field initializer in this class, so every constructor that does not
			// take a file list must create one here. Otherwise Files would be null.
			this.m_type = ApplicationItemType.Application;
			this.m_files = new ApplicationFileItemList();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed with exception</param>
		public ApplicationItemUnpinException(string message)
			: base(message)
		{
			// Each constructor without item details repeats the same defaults: an Application type
			// and an empty file list.
			this.m_type = ApplicationItemType.Application;
			this.m_files = new ApplicationFileItemList();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed with exception</param>
		/// <param name="innerException">Inner exception values</param>
		public ApplicationItemUnpinException(string message, Exception innerException)
			: base(message, innerException)
		{
			this.m_type = ApplicationItemType.Application;
			this.m_files = new ApplicationFileItemList();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Streaming context</param>
		protected ApplicationItemUnpinException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Type, Name and Files are not read from info here. After deserialization they hold
			// these defaults rather than the values the exception was thrown with, and Name is
			// null.
			this.m_type = ApplicationItemType.Application;
			this.m_files = new ApplicationFileItemList();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed</param>
		/// <param name="type">Type of the application item</param>
		/// <param name="name">Name of the application item</param>
		/// <param name="files">Application file object</param>
		public ApplicationItemUnpinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files)
			: base(message)
		{
			// These constructors skip the defaults above. A null files argument leaves Files null
			// here, while the other constructors give an empty list.
			this.Type = type;
			this.Name = name;
			this.Files = files;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Message to be displayed</param>
		/// <param name="type">Type of the application item</param>
		/// <param name="name">Name of the application item</param>
		/// <param name="files">Application file object</param>
		/// <param name="innerException">Inner exception values</param>
		public ApplicationItemUnpinException(string message, ApplicationItemType type, string name, ApplicationFileItemList files, Exception innerException)
			: base(message, innerException)
		{
			this.Type = type;
			this.Name = name;
			this.Files = files;
		}

		/// <summary>
		/// Get or set type of the application item
		/// </summary>
		public ApplicationItemType Type
		{
			get { return m_type; }
			set { m_type = value; }
		}

		/// <summary>
		/// Get or set name of the application item
		/// </summary>
		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Get or set application file item data
		/// </summary>
		public ApplicationFileItemList Files
		{
			get { return m_files; }
			set { m_files = value; }
		}
	} 
}
