/*
 * Sanitizes serialized dictionaries and upgrades them between format versions. Subclasses
 * implement UpdateFromPreviousVersion and SanitizeData for one version and record problems in the
 * two error lists. Instances are cached per version and pointed at new data on each lookup.
 * SanitizedUpgradeToCurrentVersion reads jsonVersion and runs each later version's upgrade and
 * sanitization in order on a copy of the data. It gathers the errors from every step into one
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

using ExternalTools.Tools;

namespace ExternalTools.Common.Tools
{
    public abstract class SerializerVersionTools
    {
        public enum DataError
        {
            None,
            Unknown,
            CorruptedComponent,
            CorruptedChild,
            CorruptedTransform,
            NoVertices,
            FloatNaNOrInfinity,
            MissingPointerKey,
            CorruptedPalette,
            CantDesequentialize,
            ColorCount,
            missingNormals,
            NoMeshTriangles,
            CorruptedTriangles,
            NoVersionNumber,
            NormalsCount,
            CorruptedVertices,
            NoAStar,
            AStarFlagID,
            CorruptedAStarFlag,
            AStarFlagPosition,
            CorruptedAStarSpace,
        }
        /// <summary>
        /// One recorded problem; isFixed says whether it was repaired, and HasUnfixedError checks
        /// that flag.
        /// </summary>
        public struct Error
        {
            public string message;
            public Dictionary<string, object> faultyJson;
            public DataError errorType;
            public bool isFixed;

            public Error(string message, Dictionary<string, object> faultyJson, DataError errorType, bool isFixed = false)
            {
                this.message = message;
                // Keeps the result of serializing faultyJson and deserializing it again through
                // JSON, not the reference that was passed in.
                this.faultyJson = (Dictionary<string, object>)JSON.Deserialize(JSON.Serialize(faultyJson, false));
                this.errorType = errorType;
                this.isFixed = isFixed;
            }
        }

        public const int CURRENT_JSON_VERSION = 2;

        /// <summary>
        /// SanitizedUpgradeToCurrentVersion clears both lists before running a version and collects
        /// their contents afterwards.
        /// </summary>
        public List<Error> dataSanitizationErrors = new List<Error>();
        public List<Error> versionUpdateErrors = new List<Error>();
        protected Dictionary<string, List<System.Action<Dictionary<string, object>>>> _testsToRun = new Dictionary<string, List<System.Action<Dictionary<string, object>>>>();

        /// <summary>
        /// Dictionary containing the serializer's Serialization Data
        /// </summary>
        protected Dictionary<string, object> _jsonData;

        /// <summary>
        /// If set, no children are created for Serializer
        /// </summary>
        protected bool _ignoreChildren;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jsonData">Serializer's Serialization Data</param>
        /// <param name="ignoreChildren">If set, no children are created for Serializer</param>
        public SerializerVersionTools(ref Dictionary<string, object> jsonData, bool ignoreChildren = false)
        {
            SetData(ref jsonData);
            _ignoreChildren = ignoreChildren;
        }

        /// <summary>
        /// Set the Serialization Data that will be used
        /// </summary>
        /// <param name="jsonData">Serializer's Serialization Data</param>
        public void SetData(ref Dictionary<string, object> jsonData)
        {
            _jsonData = jsonData;
        }

        public abstract void SanitizeData();

        public abstract void UpdateFromPreviousVersion();

        /// <summary>
        /// One cached instance per version. Error lists on a cached instance are never cleared
        /// here; SanitizedUpgradeToCurrentVersion clears them before each use.
        /// </summary>
        static Dictionary<int, SerializerVersionTools> s_VersionToolInstances = new Dictionary<int, SerializerVersionTools>();

        /// <summary>
        /// Creates the instance the first time a version is requested, then on every call points
        /// the cached one at data and ignoreChildren. A caller still holding an earlier result
        /// therefore sees it switch. Only version 2 is constructed here.
        /// </summary>
        public static SerializerVersionTools GetVersionToolsInstance(int version, ref Dictionary<string, object> data, bool ignoreChildren = false)
        {
            if (!s_VersionToolInstances.ContainsKey(version))
            {
                SerializerVersionTools newInstance = null;
                if (version == 2)
                {
                    newInstance = new SerializerVersion2Tools(ref data, ignoreChildren);
                }


                s_VersionToolInstances.Add(version, newInstance);
            }

            // Reuses the cached instance with the new data and the new ignoreChildren setting.
            s_VersionToolInstances[version].SetData(ref data);
            s_VersionToolInstances[version]._ignoreChildren = ignoreChildren;

            return s_VersionToolInstances[version];
        }

        /// <summary>
        /// Drops every cached instance, so the next lookup builds fresh ones with empty error
        /// lists.
        /// </summary>
        public static void ClearVersionToolsInstances()
        {
            s_VersionToolInstances.Clear();
        }

        public static SerializerVersionTools GetCurrentVersionTools(ref Dictionary<string, object> data, bool ignoreChildren = false)
        {
            return GetVersionToolsInstance(CURRENT_JSON_VERSION, ref data, ignoreChildren);
        }

        /// <summary>
        /// Example traces: jsonVersion 1 runs version 2's UpdateFromPreviousVersion and then
        /// SanitizeData once. jsonVersion 2 skips the loop and only sanitizes. A version above the
        /// current one skips both and returns an untouched copy. A missing jsonVersion returns data
        /// itself with one NoVersionNumber error.
        /// </summary>
        public static Dictionary<string, object> SanitizedUpgradeToCurrentVersion(Dictionary<string, object> data, out List<Error> errors, int? version = null, bool ignoreChildren = false)
        {
            errors = new List<Error>();
            if (version == null)
            {
                version = DicTools.GetValueInt32(data, "jsonVersion", -1);
            }

            if (version != -1)
            {
                // The Dictionary copy constructor copies only top-level entries, so nested
                // dictionaries and lists are still shared with data.
                Dictionary<string, object> sData = new Dictionary<string, object>(data);
                for (int v = (int)version; v < CURRENT_JSON_VERSION; ++v)
                {
                    var vTools = GetVersionToolsInstance((int)(v + 1), ref sData, ignoreChildren);
                    vTools.versionUpdateErrors.Clear();
                    vTools.dataSanitizationErrors.Clear();
                    vTools.UpdateFromPreviousVersion();
                    errors.AddRange(vTools.versionUpdateErrors);

                    // A throwing sanitizer is logged and recorded as an Unknown error, and any
                    // errors it recorded before throwing are still added. The Unknown error
                    // carries the original input data, not sData.
                    try
                    {
                        vTools.SanitizeData();
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                        errors.Add(new Error("Unhandled crash during sanitization", data, DataError.Unknown, false));
                    }

                    errors.AddRange(vTools.dataSanitizationErrors);
                }

                // Runs only when the input was already current; after an upgrade, the loop has
                // already sanitized.
                if (version == CURRENT_JSON_VERSION)
                {
                    var vTools = GetCurrentVersionTools(ref sData, ignoreChildren);
                    vTools.dataSanitizationErrors.Clear();
                    try
                    {
                        vTools.SanitizeData();
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                        errors.Add(new Error("Unhandled crash during sanitization", data, DataError.Unknown, false));
                    }

                    errors.AddRange(vTools.dataSanitizationErrors);
                }

                return sData;
            }
            else
            {
                errors.Add(new Error("No version info", data, DataError.NoVersionNumber, false));
            }

            return data;
        }
    }
}
