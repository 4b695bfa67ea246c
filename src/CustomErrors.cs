/*
 * Records exceptions as entries in one shared in-memory list, and can write that list to, or read
 * it back from, a per-day XML log file beside the running assembly. CustomErrorVO holds the fields
 * taken from an exception, CustomErrorDO wraps one of them, and CustomErrorDOManager is the list
 * of wrappers kept in a static instance. LogException is the main entry point: it rebuilds today's
 * path, replaces the shared list with today's file if one exists, appends the new entry and can
 * save the whole list back. The queries and saving act on the static instance reached through
 * Instance(), not on the object they are called on, and loading swaps that static instance for a
 * new object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace PelsaZo.kiss.CustomErrors {
	#region CustomErrorDO

	//define the XML schema through attributes on CustomErrorDO class
	[Serializable]
	[XmlInclude(typeof(CustomErrorVO))]
	public class CustomErrorDO {
		private CustomErrorVO _CustomErrorVO;

		/// <summary>
		/// The parameterless constructor gives XmlSerializer an object to fill, and starts with an
		/// empty value object so the property is not null.
		/// </summary>
		public CustomErrorDO() {
			CustomErrorVO	= new CustomErrorVO();
		}

		/// <summary>
		/// The value object is stored as given, so a null argument leaves the property null.
		/// </summary>
		public CustomErrorDO(CustomErrorVO customErrorVO) {
			CustomErrorVO	= customErrorVO;
		}

		public CustomErrorVO CustomErrorVO {
			get {
				return _CustomErrorVO;
			}
			set {
				_CustomErrorVO	= value;
			}
		}
	}
	#endregion // CustomErrorDO

	#region CustomErrorDOManager

	//define the XML schema through attributes on CustomErrorDOManager class
	[Serializable]
	[XmlInclude(typeof(CustomErrorDO))]
	[XmlInclude(typeof(CustomErrorVO))]
	public class CustomErrorDOManager : List<CustomErrorDO> {
		/// <summary>
		/// Shared list used by every query, LogException and SaveToFile; LoadFromFile replaces it
		/// with a new object, so a reference taken earlier from Instance() stops being the shared
		/// list after a load.
		/// </summary>
		[OptionalField ()]
		private static	CustomErrorDOManager	_Instance = null;
		#region Constants
		public	const	string					CONST_CLASS_NAME = "CustomErrorDOManager";
		/// <summary>
		/// Filled by GetFilePath with the class name plus underscore and the day's date, giving a
		/// name like CustomErrorDOManager_&lt;date&gt;.log.
		/// </summary>
		public	const	string					CONST_LOG_FILE_NAME = "{0}{1}.log";
		public	const	string					CONST_BACK_SLASH = @"\";
		public	const	string					CONST_FORWARD_SLASH = @"/";
		public	const	string					CONST_UNDERSCORE = @"_";
		public	const	bool					CONST_SAVE_TO_FILE = false;
		#endregion

		//filename and path are known at runtime only and are not to be serialized	
		[OptionalField ()]
		private	string						_FilePath = string.Empty;
		[OptionalField ()]
		private	string						_FolderName = string.Empty;

		// Singleton, must use Instance construct to obtain an instance of this class....
		// inherits from System.Collections.Generic.List<CustomErrorDO>, thus an arraylist of CustomErrorDO
		public CustomErrorDOManager() : base() {}

		/// <summary>
		/// Creates the shared list on first call and returns the same object afterwards, until
		/// LoadFromFile replaces it. The constructor is still public because XmlSerializer needs a
		/// public parameterless one.
		/// </summary>
		public static CustomErrorDOManager Instance() {
			try {
				if (_Instance == null) {
					_Instance = new CustomErrorDOManager();
				}
			} catch (Exception ex) {
				throw ex;
			}
			return _Instance;
		}

		public string FilePath {
			get {
				return _FilePath;
			}
		}

		public string FolderName {
			get {
				return _FolderName;
			}
		}

		#region manage Errors

		/// <summary>
		/// Returns true only when saveToFile is set and the file exists after saving; with a null
		/// exception or an empty message nothing is added and the result is false.
		/// </summary>
		public bool LogException(string errorSourceClass, string errorSourceMethod, Exception exception, DateTime errorDateTime, bool saveToFile) {
			bool								rValue				= false;
			CustomErrorVO							customErrorVO				= null;
			CustomErrorDO							customErrorDO				= null;
			try {
				// assume we can use a stored xml file for the log, but only if it has been saved for today...
				GetFilePath();
				// When today's file exists, the shared list is replaced by its contents before the
				// new entry is added, so entries added earlier without saving are dropped by this
				// reload.
				if (FileExists(_FilePath)) {
					LoadFromFile(_FilePath);
				}

				if (exception != null && !string.IsNullOrEmpty(exception.Message)) {
					customErrorVO			= new CustomErrorVO(errorSourceClass, errorSourceMethod, exception.HResult, exception.Message, errorDateTime);
					// Only two levels of inner exceptions are kept; deeper messages are lost and
					// the fields stay empty strings when a level is absent.
					if (exception.InnerException != null) {
						customErrorVO.InnerErrorMessage= exception.InnerException.Message;
						if (exception.InnerException.InnerException != null) {
							customErrorVO.InnerInnerErrorMessage= exception.InnerException.InnerException.Message;
						}
					}
					customErrorDO			= new CustomErrorDO(customErrorVO);
					// Goes through Instance() because LoadFromFile may just have replaced the
					// shared object.
					Instance().Add(customErrorDO);
					// The whole list, not just the new entry, is written, overwriting today's
					// file.
					if (saveToFile) {
						_FilePath			= SaveToFile();
						rValue				= FileExists(_FilePath);
					}
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		/// <summary>
		/// Entries are appended, so the last index is the most recent one; returns null when the
		/// list is empty.
		/// </summary>
		public CustomErrorDO GetLastError() {
			CustomErrorDO						rValue = null;
			try {
				if (Instance().Count > 0) {
					rValue					= Instance()[Instance().Count - 1];
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		/// <summary>
		/// Returns a new list in entry order that holds the same value objects, so changing one
		/// changes the logged entry.
		/// </summary>
		public List<CustomErrorVO> GetVOs() {
			List<CustomErrorVO>					rValue = null;
			try {
				rValue						= new List<CustomErrorVO>();
				foreach(CustomErrorDO customErrorDO in Instance()) {
					rValue.Add(customErrorDO.CustomErrorVO);
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}
		#endregion //manage Errors

		#region list view GetDosBy.....
		/// <summary>
		/// Exact match on the stored HResult; an empty result list means no match.
		/// </summary>
		public List<CustomErrorDO> GetDsOByHResult(Int32 hResult) {
			List<CustomErrorDO>					rValue = new List<CustomErrorDO>();
			try {
				foreach (CustomErrorDO customErrorDO in Instance()) {
					if (customErrorDO.CustomErrorVO.HResult == hResult) {
						rValue.Add(customErrorDO);
					}
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		public List<CustomErrorDO> GetDOsByErrorMessage(string errorMessage) {
			List<CustomErrorDO>					rValue = new List<CustomErrorDO>();
			try {
				foreach (CustomErrorDO customErrorDO in Instance()) {
					// Contains is a case-sensitive ordinal match, so an empty search string
					// matches every entry and a null one throws ArgumentNullException.
					if (customErrorDO.CustomErrorVO.ErrorMessage.Contains(errorMessage)) {
						rValue.Add(customErrorDO);
					}
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		public List<CustomErrorDO> GetDOsByDate(DateTime errorDateTime) {
			List<CustomErrorDO>					rValue = new List<CustomErrorDO>();
			try {
				foreach (CustomErrorDO customErrorDO in Instance()) {
					// Comparing short date strings ignores the time of day, so entries logged at
					// 09:00 and 23:00 on the same day both match; the strings follow the current
					// culture.
					if (string.Compare(customErrorDO.CustomErrorVO.ErrorDateTime.ToShortDateString(), errorDateTime.ToShortDateString()) == 0){
						rValue.Add(customErrorDO);
					}
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}
		#endregion // list view GetDosBy.....

		#region File IO
		private string GetApplicationDirectory() {
			string					rValue		= string.Empty;
			try {
				// CodeBase is a file URI; converting it to a local path and taking its directory
				// gives the folder holding the assembly.
				rValue						= Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		/// <summary>
		/// Null or empty names return false instead of reaching FileInfo.
		/// </summary>
		private bool FileExists(string fileName) {
			bool									rValue = false;
			try { 
				if (!string.IsNullOrEmpty(fileName)) {
					// The path is trimmed and looked up as given.
					rValue	= new FileInfo(fileName.Trim()).Exists;
				}
			} catch (Exception ex) { 
				throw ex;
			}
			return rValue;
		}

		/// <summary>
		/// Opens the file read-write, or read-only if it is marked read-only, and closes the stream
		/// at once. Returns whether the file still exists, and true when the name is empty or the
		/// file is missing.
		/// </summary>
		private bool CloseFile(string fileName) {
			bool									rValue = true;
			FileStream								fs;
			FileInfo								fsi;
			try {
				if (!string.IsNullOrEmpty(fileName) && FileExists(fileName)) {
					fsi							= new FileInfo(fileName);
					if (!fsi.IsReadOnly) {
						fs						= new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
					} else {
						fs						= new FileStream(fileName, FileMode.Open, FileAccess.Read);
					}
					fs.Close();
					rValue						= FileExists(fileName);
				}
			} catch (Exception ex) {
				throw ex;
			}
			return rValue;
		}

		public bool DeleteFile(string fileName){
			bool									rValue = false;
			FileInfo								fileInfo;
			try { 
				if (!string.IsNullOrEmpty(fileName)) {
					fileInfo						= new FileInfo(fileName);
					if (fileInfo.Exists) {
						CloseFile(fileName);
						// Resetting the attributes lets a read-only file be deleted.
						fileInfo.Attributes			= FileAttributes.Normal;
						fileInfo.Delete();
					}
					// A missing file also yields true, since it does not exist afterwards; an
					// empty name yields false.
					rValue							= !FileExists(fileName);
				}
			} catch (Exception ex) { 
				throw ex;
			}
			return rValue;
		}

		/// <summary>
		/// Returns false when no file exists for today, and otherwise whether the delete removed
		/// it.
		/// </summary>
		public bool DeleteTodaysLogFile(){
			bool									rValue = false;
			try { 
				GetFilePath();
				if (FileExists(_FilePath) ) {
					DeleteFile(_FilePath);
					rValue							= !FileExists(_FilePath);
				}
			} catch (Exception ex) { 
				throw ex;
			}
			return rValue;
		}

		public string GetFilePath() {
			string									rValue = string.Empty;
			try {
				_FolderName							= GetApplicationDirectory();
				// Only forward slashes in the short date become underscores, so in a culture that
				// writes dates with dots the dots stay in the file name.
				_FilePath							= Path.Combine(_FolderName, string.Format(CONST_LOG_FILE_NAME, CONST_CLASS_NAME + CONST_UNDERSCORE, DateTime.Now.ToShortDateString().Replace(CONST_FORWARD_SLASH, CONST_UNDERSCORE)));
				rValue								= _FilePath;
			} catch (Exception ex){ 
				throw ex;
			}
			return rValue;
		}

		#region save Xml to file
		/// <summary>
		/// Serializes the static instance, not the object this is called on, to today's path and
		/// returns that path.
		/// </summary>
		public string SaveToFile() {
			StreamWriter							streamWriter = null;
			try {
				GetFilePath();
				// StreamWriter creates the file or truncates an existing one.
				streamWriter						= new StreamWriter(_FilePath);

				// use System.Xml.Serialization.XmlSerializer to create an xml string of the object
				XmlSerializer xmlSerializer			= new XmlSerializer(_Instance.GetType());
				//write the object as an xml string to the file...
				xmlSerializer.Serialize(streamWriter, _Instance);
				streamWriter.Close();

				CloseFile(_FilePath);
			} catch (Exception ex) {
				// On failure the writer is closed before rethrowing so the file is not left open.
				if (streamWriter != null) {
					streamWriter.Close();
				}
				CloseFile(_FilePath);
				throw ex;
			}
			return _FilePath;
		}
		#endregion //save Xml to file

		#region load froom Xml file
		/// <summary>
		/// An empty name changes nothing. The return is the stored path from the last GetFilePath
		/// call, not the name passed in.
		/// </summary>
		public string LoadFromFile(string fileName) {
			FileStream fs = null;
			// Kept so that a file that can't be read leaves the shared instance as it was.
			CustomErrorDOManager customErrorDOManager = _Instance;
			try {
				if (!string.IsNullOrEmpty(fileName)) {
					if (FileExists(fileName)) {
						// The static field is cleared before deserializing; the saved reference
						// above restores it if anything fails.
						_Instance					= null;
						XmlSerializer xmlSerializer	= new XmlSerializer(typeof(CustomErrorDOManager));
						fs							= new FileStream(fileName, FileMode.Open);
						// A new list object is built from the file, replacing the shared instance
						// rather than filling it.
						_Instance					= (CustomErrorDOManager)xmlSerializer.Deserialize(fs);
						fs.Close();
						CloseFile(_FilePath);

					} else {
						// A name that does not exist gives a fresh empty list, discarding what was
						// in memory.
						_Instance					= new CustomErrorDOManager();
					}
				}
			} catch (Exception ex) {
				if (fs != null) {
					fs.Close();
				}
				_Instance							= customErrorDOManager;
				CloseFile(_FilePath);
				throw ex;
			}
			return _FilePath;
		}
		#endregion //load froom Xml file

		#endregion // File IO
	}
	#endregion // CustomErrorDOManager

	#region CustomErrorVO
	/// <summary>
	/// The public properties and the parameterless constructor let XmlSerializer write and rebuild
	/// each entry; fields missing from the XML keep their empty-string defaults.
	/// </summary>
	[Serializable]
	public class CustomErrorVO {
		#region Constants
		#endregion //Constants

		#region Variables
		[OptionalField ()]
		private int							_HResult;
		[OptionalField ()]
		private DateTime					_ErrorDateTime;

		[OptionalField ()]
		private string						_ErrorSourceClass	= string.Empty;
		[OptionalField ()]
		private string						_ErrorSourceMethod	= string.Empty;
		[OptionalField ()]
		private string						_ErrorMessage		= string.Empty;
		[OptionalField ()]
		private string						_InnerErrorMessage	= string.Empty;
		[OptionalField ()]
		private	string						_InnerInnerErrorMessage = string.Empty;
		#endregion // Variables

		#region properties constructors

		public CustomErrorVO() {
		}

		/// <summary>
		/// The inner messages are not taken here; LogException sets them afterwards when inner
		/// exceptions are present.
		/// </summary>
		public CustomErrorVO(string errorSourceClass, string errorSourceMethod, Int32 hResult, string errorMessage, DateTime errorDateTime) {
			_ErrorSourceClass				= errorSourceClass;
			_ErrorSourceMethod				= errorSourceMethod;
			_HResult						= hResult;
			_ErrorMessage					= errorMessage;
			_ErrorDateTime					= errorDateTime;
		}

		#region Value Object Properties
		/// <summary>
		/// Holds the exception's HResult as given, and is the key that GetDsOByHResult matches
		/// exactly.
		/// </summary>
		public Int32 HResult {
			get {
				return _HResult;
			}
			set {
				_HResult					= value;
			}
		}

		public string ErrorMessage {
			get {
				return _ErrorMessage;
			}
			set {
				_ErrorMessage				= value;
			}
		}

		public string InnerErrorMessage {
			get {
				return _InnerErrorMessage;
			}
			set {
				_InnerErrorMessage			= value;
			}
		}

		public string InnerInnerErrorMessage {
			get {
				return _InnerInnerErrorMessage;
			}
			set {
				_InnerInnerErrorMessage		= value;
			}
		}

		public string ErrorSourceClass {
			get {
				return _ErrorSourceClass;
			}
			set {
				_ErrorSourceClass			= value;
			}
		}

		public string ErrorSourceMethod {
			get {
				return _ErrorSourceMethod;
			}
			set {
				_ErrorSourceMethod			= value;
			}
		}

		public DateTime ErrorDateTime {
			get {
				return _ErrorDateTime;
			}
			set {
				_ErrorDateTime				= value;
			}
		}
		#endregion //Value Object Properties
		#endregion //properties constructors
	}
	#endregion //CustomErrorVO
}
