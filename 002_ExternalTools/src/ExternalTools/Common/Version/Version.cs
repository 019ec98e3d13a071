/*
 * Stores the app version in a Resources text file as the version, a space, then the write time,
 * and reads it back through Resources.Load. GetVersionNumber and GetDate split that text at its
 * first space. CompareVersions orders dotted version strings by their numeric parts.
 */
namespace ExternalTools.Common.Version {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Tools;
	using UnityEngine;
	
	/* Version class */
	public sealed class Version {
		// Datas
		private static readonly string s_sFilePath = "Assets/Resources/";
		private static readonly string s_sFileNameWithoutExt = "Version";
		private static readonly string s_sPathName = s_sFilePath + s_sFileNameWithoutExt;
		private static readonly string s_sCompletePathName = s_sPathName + ".txt";
		// Get
		public static string GetVersion() {
			// Resources.Load takes the name without extension, matching the
			// Assets/Resources/Version.txt file that WriteVersion produces.
			TextAsset pTexta = Resources.Load(s_sFileNameWithoutExt) as TextAsset;
			if(pTexta == null) return "Unknown";
			return pTexta.ToString();
		}
		// Get Version number
		public static string GetVersionNumber() {
			string tmp = GetVersion();
			int iSepPos = tmp.IndexOf(" ", StringComparison.Ordinal);
			if(iSepPos != -1) return tmp.Substring(0, iSepPos);
			return tmp;
		}
		// Date get
		public static string GetDate() {
			string tmp = GetVersion();
			int iSepPos = tmp.IndexOf(" ", StringComparison.Ordinal);
			// The written date has a space between day and time, so everything after the first
			// space is kept to return both; the "Unknown" fallback has no space and gives null.
			if(iSepPos != -1) return tmp.Substring(iSepPos + 1);
			return null;
		}
		// Define
		// -1 : if A > B
		// 0 : if A = B
		// 1 : if A < B
		public static int CompareVersions(string sVersionA, string sVersionB) {
			List<string> versionsA = new List<string>(sVersionA.Split('.'));
			List<string> versionsB = new List<string>(sVersionB.Split('.'));
			// Shorter lists are padded with zeros, so "1.2" against "1.10.0" compares 1.2.0 with
			// 1.10.0 and returns 1 at the second part, since 10 > 2.
			while(versionsA.Count < versionsB.Count)
				versionsA.Add("0");
			while(versionsB.Count < versionsA.Count)
				versionsB.Add("0");
			// Check each pair
			for(int i = 0; i < versionsA.Count; i++) {
				int iNumVersA = 0;
				int iNumVersB = 0;
				iNumVersA = ParseTools.ParseIntSafe(versionsA[i], 0);
				iNumVersB = ParseTools.ParseIntSafe(versionsB[i], 0);
				// Next
				if(iNumVersA > iNumVersB) return -1;
				if(iNumVersB > iNumVersA) return 1;
			}
			return 0;
		}
		// Write version
		public static void WriteVersion(string sVersion) {
			// Path ?
			if(!Directory.Exists(s_sFilePath)) 
				Directory.CreateDirectory(s_sFilePath);
			// Create File
			string sStringFromFile = sVersion + " " + GetSystemDate();
			File.WriteAllText(s_sCompletePathName, sStringFromFile);
			// Write
			Debug.Log("Write '" + sStringFromFile + "' to " + s_sCompletePathName);
		}
		// Date
		private static string GetSystemDate() {
			return System.DateTime.Now.ToString("yyyy/MM/dd HH:mm");
		}
	}
}
