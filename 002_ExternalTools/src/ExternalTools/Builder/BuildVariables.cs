/*
 * Holds build settings as named string variables, each tagged with a ProjTarget, in one static
 * dictionary shared by every caller. The dictionary is created and filled from the "BuildSettings"
 * text file on first access to Variables. ReadXml parses VARIABLE elements into it, and
 * BuildVariable.GenerateAsXml writes the same element shape back. Typed getters, setters and
 * fixed-key helpers sit on top of GetVariableValue and SetVariableValue.
 */
namespace ExternalTools.Builder {
	using System.Collections.Generic;
	using Common.Tools.Xml;
	
	/* Structure */
	[System.Serializable]
	public sealed class BuildVariable {
		// Attributes
		public string name;
		public string value;
		/// <summary>
		/// Written with ToString and read back by enum name in ReadXml; a missing target attribute
		/// falls back to ProjTarget.Editor.
		/// </summary>
		public ProjTarget target;
		// Constructor
		public BuildVariable(string sName, string sValue, ProjTarget eTarget) {
			name = sName;
			value = sValue;
			target = eTarget;
		}
		// Generate XML
		public void GenerateAsXml(XmlWriter xw) {
			// Check for something wrong?
			if(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value)) return;
			// Generate
			xw.WriteStartElement("VARIABLE");
			// Reached only when both name and value are non-empty, so variables missing either one
			// drop out of the saved settings.
			xw.WriteAttribute("name", name);
			xw.WriteAttribute("value", value);
			xw.WriteAttribute("target", target.ToString());
			xw.WriteEndElement();
		}
	}
	/* Build Settings */
	public sealed class ProjSettings {
		// Const
		public const string PLAYER_PREFS_PATH = "Builder.buildSettingsPath";
		// Statics
		private static Dictionary<string, BuildVariable> s_variables;
		public static Dictionary<string, BuildVariable> Variables {
			get {
				if(s_variables == null) {
					// Assigned before Load so that Load's own access to Variables sees a non-null
					// dictionary and does not re-enter this lazy initialisation.
					s_variables = new Dictionary<string, BuildVariable>();
					Load();
				}
				return s_variables;
			}
		}
		// Read XML
		public static bool ReadXml(string sXml) {
			// Parse XML
			XmlReader xr = new XmlReader();
			if(xr.Init(sXml)) {
				while(xr.Read()) {
					if(xr.IsNodeElement() && xr.Name == "VARIABLE") {
						string sName = xr.GetAttribute("name");
						string sValue = xr.GetAttribute("value");
						ProjTarget eTarget = xr.GetAttributeEnum<ProjTarget>("target", ProjTarget.Editor);
						// Save
						BuildVariable pVar = new BuildVariable(sName, sValue, eTarget);
						// A later VARIABLE with the same name replaces an earlier one, and entries
						// already in the dictionary stay unless they are overwritten.
						Variables[sName] = pVar;
					}
				}
				xr.Close();
				return true;
			}
			return false;
		}
		public static void LoadInitSettings(string sFileContent) {
			// Reading Variables forces the default file load first, so this content is merged over
			// the already loaded settings.
			if(Variables != null && !string.IsNullOrEmpty(sFileContent))
				ReadXml(sFileContent);
		}
		// Load
		public static bool Load() {
			return Load("BuildSettings", false);
		}
		public static bool Load(string sFilePath, bool bFullPath) {
			// Clearing first means a failed read leaves no variables rather than stale ones.
			Variables.Clear();
			// Load XML
			string sContent = string.Empty;
			if(bFullPath) sContent = Common.Tools.GlobalTools.LoadTextFileAtFullPath(sFilePath);
			else sContent = Common.Tools.GlobalTools.LoadTextFile(sFilePath, "", "");
			return ReadXml(sContent);
		}
		// Get a variable value
		public static string GetVariableValue(string sVariableName) {
			BuildVariable result = null;
			Variables.TryGetValue(sVariableName, out result);
			if(result == null) return string.Empty;
			return result.value;
		}
		public static void SetVariableValue(string sVariableName, string sValue) {
			// The name must already exist, or the indexer throws KeyNotFoundException, so this
			// never adds a variable.
			Variables[sVariableName].value = sValue;
		}
		public static bool GetBoolVariableValue(string sVariableName) {
			return (Common.Tools.GlobalTools.ReadBool(GetVariableValue(sVariableName), false));
		}
		public static void SetBoolVariableValue(string sVariableName, bool bValue) {
			SetVariableValue(sVariableName, bValue ? "true" : "false");
		}
		// Popular values
		public static bool IsReleaseBuild() {
			// A missing DEVELOPMENT_BUILD reads as an empty string, which reaches ReadBool with
			// false as its fallback.
			return (!GetBoolVariableValue("DEVELOPMENT_BUILD"));
		}
		public static string GetOwnerName() {
			return GetVariableValue("OWNERNAME");
		}
		public static string GetAppName() {
			return GetVariableValue("APPNAME");
		}
		public static string GetLibFolderName() {
			return GetVariableValue("LIB_FOLDER");
		}
		public static string GetSecretKey() {
			return GetVariableValue("SECRETKEY");
		}
		public static string GetiOSCameraDescription() {
			return GetVariableValue("CAMERA_DESCRIPTION");
		}
		public static string GetiOSLibraryDescription() {
			return GetVariableValue("LIBRARY_DESCRIPTION");
		}
		public static string GetiOSLocationDescription() {
			return GetVariableValue("LOCATION_DESCRIPTION");
		}
		public static string GetiOSBluetoothDescription() {
			return GetVariableValue("BLUETOOTH_DESCRIPTION");
		}
	}
}
