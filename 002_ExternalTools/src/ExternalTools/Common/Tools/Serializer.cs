/*
 * Saves a Unity GameObject hierarchy to a file and rebuilds one from bytes or a file, in either
 * BinaryFormatter or JSON form. Each save first turns the hierarchy into a SerializableGameObject.
 * That object is then written with BinaryFormatter or exported to a tree of values for the JSON
 * writer. Reading runs the same steps in reverse and ends in DeserializeGameObject or its async
 * form. The coroutine variants spread the work across steps by cycle count or through a
 * TaskRegulator, report progress through optional callbacks, and either save can finish with a zip
 * copy of the written file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;


namespace ExternalTools.Common.Tools
{
    public static class Serializer
    {
        /// <summary>
        /// Subclasses turn one JSON component dictionary, together with its type string, into a
        /// SerializableComponent.
        /// </summary>
        public abstract class ProjectDeserializer
        {
            public abstract SerializableComponent DeserializeComponentJSON(string type, Dictionary<string, object> dicComponent);
        }
        /// <summary>
        /// One static instance shared by every caller of this class; it stays null until code
        /// outside this class assigns a subclass.
        /// </summary>
        public static ProjectDeserializer projectDeserializer;

        /// <summary>
        /// The explicit numbers 0 and 1 matter, because DeserializeASync casts this enum to
        /// JSON.AsyncMethod, and that cast converts by numeric value.
        /// </summary>
        public enum AsyncMethod
        {
            Cycles = 0,
            TaskRegulator = 1,
        }

        public enum Format
        {
            Binary,
            Json
        }

        /// <summary>
        /// Nested inside Serializer, so within this class the bare name means this interface and
        /// not System.Runtime.Serialization.ISerializable, which is also imported.
        /// </summary>
        public interface ISerializable
        {
            SerializableComponent Serialize();
            void Deserialize(SerializableComponent obj);
        }

        /// <summary>
        /// Lets binary content name only the types a saved game object holds: this toolkit's own
        /// classes, primitives, strings, arrays and generic collections of them. Any other type
        /// stops the read.
        /// </summary>
        class SerializableGameObjectBinder : SerializationBinder
        {
            /// <summary>
            /// BinaryFormatter calls this for each type named in the stream; throwing here stops
            /// the whole read with a SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // A type that cannot be resolved from the name and assembly gives null, and it is
                // rejected the same way as a type that is not allowed.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type not allowed in a serialized game object: " + typeName);
                return type;
            }

            /// <summary>
            /// Checks are recursive, so Dictionary&lt;string, List&lt;int&gt;&gt; passes: the
            /// generic namespace matches, string is allowed, and List&lt;int&gt; passes again
            /// because int is primitive.
            /// </summary>
            static bool IsAllowed(Type type)
            {
                // For an array, only the element type decides; int[][] recurses twice down to int.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.Assembly == typeof(SerializableGameObject).Assembly || type.IsPrimitive || type == typeof(string) || type == typeof(object))
                    return true;
                // For types from the generic collections namespace, every type argument must pass
                // this same check.
                return type.Namespace == "System.Collections.Generic" && Array.TrueForAll(type.GetGenericArguments(), IsAllowed);
            }
        }

        /// <summary>
        /// Writes the byte array to the specified file.
        /// </summary>
        /// <param name="fileName">The file path.</param>
        /// <param name="byteArray">The bytes to write.</param>
        public static bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            // All failures, including a directory that cannot be created, are printed to the
            // console and reported as false instead of being thrown.
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                // FileMode.Create replaces an existing file, so the old file is fully overwritten
                // rather than partly rewritten.
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught in process: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Counts all descendants but not tr itself. For example, a root with children A and B,
        /// where A has one child, returns 3: A adds 1 for its own child plus 1 for itself, and B
        /// adds 1.
        /// </summary>
        public static int CountChildren(Transform tr)
        {
            int total = 0;
            foreach (Transform child in tr)
            {
                total += CountChildren(child);
                total++;
            }
            return total;
        }

        /// <summary>
        /// Meant to be stepped as a coroutine, so progress messages can show between steps. The
        /// fractions it reports are 0 while counting, 0.5 after the hierarchy is captured, and 1
        /// once the file is written.
        /// </summary>
        public static IEnumerator SerializeAsync(string sFilePath, GameObject objectToSerialize, AsyncMethod asyncMethod, int asyncParameter = 100, Format format = Format.Binary, Func<string, float, IEnumerator> reportProgressCallback = null, string sZipFilePath = null)
        {
            if (reportProgressCallback != null)
            {
                // The callback's own enumerator is yielded, so the coroutine runner steps through
                // it before counting begins.
                yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_CountObject"), 0f);
            }

            // The descendant count is passed on to the capture and export steps as their total.
            int childCount = CountChildren(objectToSerialize.transform);

            if (reportProgressCallback != null)
            {
                yield return reportProgressCallback(childCount + " " + LangManager.L.Get("Serializer_SerializeAsync_ObjectToSerialize"), 0f);
            }

            string sFolder = Path.GetDirectoryName(sFilePath);
            if (!Directory.Exists(sFilePath))
            {
                Directory.CreateDirectory(sFolder);
            }
            SerializableGameObject serializedGo = new SerializableGameObject();

            Performance.TaskRegulator taskRegulator = null;
            if (asyncMethod == AsyncMethod.TaskRegulator)
            {
                // Created only in TaskRegulator mode, and in that mode only. The first argument is
                // asyncParameter divided by 1000, so the default of 100 gives 0.1.
                taskRegulator = new Performance.TaskRegulator(asyncParameter / 1000f, true, false);
            }
            // Fills serializedGo from the live hierarchy, spreading the work in the chosen mode;
            // with Cycles the regulator passed here is null.
            yield return serializedGo.SerializableGameObjectASync(objectToSerialize, asyncMethod, asyncParameter, taskRegulator, childCount, 0, reportProgressCallback);

            if (reportProgressCallback != null)
            {
                yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_SerializeSucessfull"), 0.5f);
            }

            switch (format)
            {
                case Format.Binary:
                    if (reportProgressCallback != null)
                    {
                        yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_ToBinary"), 0.5f);
                    }
                    // ReadWrite with FileMode.Create truncates any existing file before the
                    // formatter writes to it.
                    FileStream fs = new FileStream(sFilePath, FileMode.Create, FileAccess.ReadWrite);
                    try
                    {
                        new BinaryFormatter().Serialize(fs, serializedGo);
                    }
                    catch (SerializationException e)
                    {
                        Debug.LogException(e);
                        // After logging, the exception is rethrown, so the coroutine ends here;
                        // the zip step and the regulator cleanup below do not run.
                        throw;
                    }
                    finally
                    {
                        // The stream is closed whether or not writing succeeded.
                        fs.Close();
                    }
                    if (reportProgressCallback != null)
                    {
                        yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_ToBinarySucess"), 1f);
                    }
                    break;
                case Format.Json:
                    {
                        // The JSON path needs a second pass: ExportData turns the captured object
                        // into exportedResult, which is the value JSON.Serialize reads next.
                        yield return serializedGo.ExportData(true, asyncMethod, taskRegulator, childCount, asyncParameter, 0, reportProgressCallback);
                        string jsonFinal = JSON.Serialize(serializedGo.exportedResult, false);

                        if (reportProgressCallback != null)
                        {
                            yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_ToJson"), 1f);
                        }

                        if (reportProgressCallback != null)
                        {
                            yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_WriteFile"), 1f);
                        }

                        File.WriteAllText(sFilePath, jsonFinal);

                        if (reportProgressCallback != null)
                        {
                            yield return reportProgressCallback(LangManager.L.Get("Serializer_SerializeAsync_WriteFileSucess"), 1f);
                        }

                    }
                    break;
            }

            // Compression reads the file just written, so it must come after the switch; a null or
            // empty zip path skips it.
            if (!string.IsNullOrEmpty(sZipFilePath))
            {
                ZipTools.QuickCompress(sFilePath, sZipFilePath);
            }

            // This repeats the condition under which the regulator was created, so Destroy is
            // never called on the null value that Cycles mode leaves.
            if (asyncMethod == AsyncMethod.TaskRegulator)
            {
                taskRegulator.Destroy();
            }
        }

        /// <summary>
        /// Serializes the specified file path.
        /// </summary>
        /// <param name="sFilePath">The s file path.</param>
        /// <param name="objectToSerialize">The object to serialize.</param>
        public static void Serialize(string sFilePath, GameObject objectToSerialize, Format format = Format.Binary, string sZipFilePath = null)
        {
            string sFolder = Path.GetDirectoryName(sFilePath);
            if (!Directory.Exists(sFilePath))
            {
                Directory.CreateDirectory(sFolder);
            }
            SerializableGameObject serializedGo = new SerializableGameObject(objectToSerialize);

            switch (format)
            {
                case Format.Binary:
                    FileStream fs = new FileStream(sFilePath, FileMode.Create, FileAccess.ReadWrite);

                    try
                    {
                        new BinaryFormatter().Serialize(fs, serializedGo);
                    }
                    catch (SerializationException e)
                    {
                        Debug.LogError("Failed to serialize. Reason: " + e.Message);
                        // The exception is rethrown after logging, so neither the zip step nor any
                        // later code runs on failure.
                        throw;
                    }
                    finally
                    {
                        fs.Close();
                    }
                    break;
                case Format.Json:
                    // Called with a null regulator, a zero child count and no progress callback.
                    // Only exportedResult is used afterwards; the call's return value is not.
                    serializedGo.ExportData(false, AsyncMethod.TaskRegulator, null, 0, 100, 0, null);
                    string jsonFinal = JSON.Serialize(serializedGo.exportedResult, false);

                    File.WriteAllText(sFilePath, jsonFinal);
                    break;
            }

            if (!string.IsNullOrEmpty(sZipFilePath))
            {
                ZipTools.QuickCompress(sFilePath, sZipFilePath);
            }
        }


        /// <summary>
        /// Read the json version tag (corresponds to the version of the serializer that created the file)
        /// </summary>
        /// <param name="json">json data</param>
        private static int GetJSONVersion(string json)
        {
            try
            {
                string pattern = "\"jsonVersion\":";
                int startVersionSubString = json.IndexOf(pattern);
                if (startVersionSubString == -1)
                {
                    return -1;
                }
                startVersionSubString += pattern.Length;
                int endVersionSubString = json.IndexOf(',', startVersionSubString);
                // Int32.Parse accepts spaces around the digits, so "jsonVersion": 3 , also gives
                // 3.
                return Int32.Parse(json.Substring(startVersionSubString, endVersionSubString - startVersionSubString));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return -1;
            }
        }


        /// <summary>
        /// Deserialize asynchronously.
        /// </summary>
        /// <param name="binaryContent">The binary content.</param>
        /// <returns>GameObject.</returns>
        public static IEnumerator DeserializeASync(byte[] binaryContent, AsyncMethod asyncMethod, int asyncParam = 100, Format format = Format.Binary, Action<GameObject> goResult = null, Func<System.Object, int, System.Object> stepResult = null, Action<float> completion = null)
        {
            using (MemoryStream ms = new MemoryStream(binaryContent))
            {
                SerializableGameObject smi = null;

                switch (format)
                {
                    case Format.Binary:
                        BinaryFormatter bf = new BinaryFormatter();
                        bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                        // Every type named in the binary content goes through the allow-list
                        // binder before it is created.
                        bf.Binder = new SerializableGameObjectBinder();
                        smi = (SerializableGameObject)bf.Deserialize(ms);
                        break;
                    case Format.Json:
                        string json = new StreamReader(ms).ReadToEnd();

                        System.Object jsonObject = null;
                        // The version is read from the raw text before parsing, because
                        // stepTransform needs it on every parse step.
                        int jsonVersion = GetJSONVersion(json);
                        Func<System.Object, System.Object> stepTransform = (obj) => { return stepResult != null ? stepResult(obj, jsonVersion) : obj; }; // capture the jsonVersion
                        // Because asyncMethod is cast by number, the parse uses the same stepping
                        // mode as the rest of the load.
                        yield return JSON.DeserializeASync(json, (JSON.AsyncMethod)asyncMethod, asyncParam, (result) => { jsonObject = result; }, stepTransform, completion);
                        // Clears the version tool instances once parsing is done, before the
                        // result is used.
                        SerializerVersionTools.ClearVersionToolsInstances();

                        // whole go serialized in json
                        GameObject go = jsonObject as GameObject;
                        if (go != null)
                        {
                            // Parsing can already yield a finished GameObject. It is activated and
                            // delivered, and the rebuild step below is skipped.
                            go.SetActive(true);
                            goResult?.Invoke(go);
                            yield break;
                        }
                        // root go serialized in json
                        Dictionary<string, System.Object> dictRootGoSerialization = jsonObject as Dictionary<string, System.Object>;
                        if (dictRootGoSerialization != null)
                        {
                            smi = new SerializableGameObject();
                            // A dictionary result holds only the root description, so it is first
                            // turned into a SerializableGameObject and then rebuilt below.
                            yield return smi.SerializableFromDicASync(dictRootGoSerialization, asyncMethod, asyncParam, 0);
                        }
                        else
                        {
                            Debug.LogError("DeserializeASync failed! json " + json);
                            // When the result is neither a GameObject nor a dictionary, goResult
                            // receives null so callers waiting on it still get an answer.
                            goResult?.Invoke(null);
                            yield break;
                        }
                        break;
                }

                if (smi != null)
                {
                    // In both formats the live hierarchy is built here and delivered through
                    // goResult; the method itself produces no value.
                    yield return smi.DeserializeGameObjectASync(asyncMethod, asyncParam, null, 0, null, goResult);
                    Debug.Log($"[MEM] GameObjects done");
                    MemoryLeak.ShowUsedMemory();
                }
            }
        }


        /// <summary>
        /// Deserializes the specified binary content.
        /// </summary>
        /// <param name="binaryContent">Content of the binary.</param>
        /// <returns>GameObject.</returns>
        public static GameObject Deserialize(byte[] binaryContent, Format format = Format.Binary)
        {
            using (MemoryStream ms = new MemoryStream(binaryContent))
            {
                try
                {
                    SerializableGameObject smi = null;

                    switch (format)
                    {
                        case Format.Binary:
                            BinaryFormatter bf = new BinaryFormatter();
                            bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                            bf.Binder = new SerializableGameObjectBinder();
                            smi = (SerializableGameObject)bf.Deserialize(ms);
                            break;
                        case Format.Json:
                            string json = new StreamReader(ms).ReadToEnd();
                            // The `as` cast gives null when the parsed JSON is not a dictionary,
                            // and that null is what the constructor then receives.
                            smi = new SerializableGameObject(JSON.Deserialize(json) as Dictionary<string, System.Object>);
                            break;
                    }

                    // Both formats meet here: the SerializableGameObject builds the hierarchy and
                    // returns its root.
                    return smi.DeserializeGameObject();
                }
                catch (SerializationException e)
                {
                    Debug.LogError("Failed to deserialize. Reason: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deserializes the specified s file path.
        /// </summary>
        /// <param name="sFilePath">The s file path.</param>
        /// <returns>System.Object.</returns>
        public static GameObject Deserialize(string sFilePath, Format format = Format.Binary)
        {
            // Opening comes before the try, so a missing file throws here without the log below
            // and without needing the finally.
            FileStream fs = new FileStream(sFilePath, FileMode.Open);
            try
            {
                SerializableGameObject smi = null;

                switch (format)
                {
                    case Format.Binary:
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        // This file overload sets the binder but leaves AssemblyFormat at its
                        // default, unlike the byte-array overloads.
                        binaryFormatter.Binder = new SerializableGameObjectBinder();
                        smi = (SerializableGameObject)binaryFormatter.Deserialize(fs);
                        break;
                    case Format.Json:
                        string json = new StreamReader(fs).ReadToEnd();
                        smi = new SerializableGameObject(JSON.Deserialize(json) as Dictionary<string, System.Object>);
                        break;
                }

                return smi.DeserializeGameObject();
            }
            catch (SerializationException e)
            {
                Debug.LogError("Failed to deserialize. Reason: " + e.Message);
                throw;
            }
            finally
            {
                // The file handle is released on success and on any exception, including
                // exceptions rethrown from the catch.
                fs.Close();
            }
        }
    }
}
