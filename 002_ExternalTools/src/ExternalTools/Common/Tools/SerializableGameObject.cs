/*
 * Converts Unity GameObject hierarchies to and from nested string-keyed dictionaries, using an
 * intermediate tree of SerializableGameObject nodes that hold a name, child nodes and
 * SerializableComponent entries. Saving goes GameObject → SerializableGameObject (synchronously or
 * through SerializableGameObjectASync) → ExportData, which leaves the dictionary in
 * exportedResult. Loading either builds a tree with Create and rebuilds objects with
 * DeserializeGameObject or DeserializeGameObjectASync, or goes straight to a GameObject through
 * CreateGameObject. The asynchronous methods nest enumerators, pass a running node counter up
 * through each yielded int, and treat the call with counter 0 as the root, which alone yields
 * control and reports progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExternalTools.Common.Performance;
using ExternalTools.LangManager;
using UnityEngine;

namespace ExternalTools.Common.Tools {
    [Serializable]
    public class SerializableGameObject : CommonToolsBase {
        /// <summary>
        /// Object name, written to and read from the "name" key.
        /// </summary>
        public string name;
        /// <summary>
        /// Child nodes in transform child order; entries may be null, and the methods that walk
        /// them skip nulls.
        /// </summary>
        public SerializableGameObject[] childrens;
        /// <summary>
        /// Captured components; may contain null slots for entries that could not be read.
        /// </summary>
        public SerializableComponent[] serializedComponents;

        /// <summary>
        /// Dictionary built by the last ExportData run; it is reset to null when a run starts and
        /// set only once that run finishes.
        /// </summary>
        private object _exportedResult;
        public object exportedResult => _exportedResult;


        /// <summary>
        /// Create a SerializableGameObject from a Dictionary
        /// </summary>
        public SerializableGameObject(Dictionary<string, object> dic) {
            // Drains the Create enumerator at once, so the tree is built synchronously. The
            // dictionary is read as given, without the version upgrade that CreateGameObject
            // applies.
            var iter = Create(dic, false);
            while(iter.MoveNext()) { }
        }

        /// <summary>
        /// Create a GameObject from a Dictionary
        /// </summary>
        /// <param name="jsonVersion">The fonctional version read, different from the saved one.</param>
        public static GameObject CreateGameObject(Dictionary<string, object> dic, Transform trParent = null, int? jsonVersion = null) {
            // The input is upgraded to the current format first; jsonVersion, when given,
            // overrides the version read from the data, and any problems come back in errors.
            dic = SerializerVersionTools.SanitizedUpgradeToCurrentVersion(dic, out var errors, jsonVersion);

            GameObject go;
            // A real object is built when no unfixed error remains, or when the first error is
            // only a missing version number; any other failure yields a placeholder named "error
            // loading", and its children are still created.
            if(!errors.HasUnfixedError() || errors[0].errorType == SerializerVersionTools.DataError.NoVersionNumber) {
                go = new GameObject(DicTools.GetValueString(dic, "name", "EmptyGameObject"));
                List<object> componentList = DicTools.GetValue(dic, "components") as List<object>;
                // Components go through the same reader as the tree path, so a Transform entry is
                // injected if the data has none.
                DeserializeComponents(ref go, CreateSerializableComponents(componentList));
            } else {
                go = new GameObject("error loading");
            }

            // Create children
            try {
                List<object> childrenListRaw = DicTools.GetValue(dic, "children") as List<object>;

                if(childrenListRaw != null) {
                    foreach(object childRaw in childrenListRaw) {
                        // Children are passed null as parent and the same jsonVersion, then
                        // attached with worldPositionStays false so their stored local values are
                        // kept.
                        GameObject child = CreateGameObject(childRaw as Dictionary<string, object>, null, jsonVersion);
                        child.transform.SetParent(go.transform, false);
                        // Each child is deactivated at the end of its own call and reactivated
                        // here by its parent, so every object in the result is active except the
                        // returned root.
                        child.SetActive(true);
                    }
                }

            } catch(Exception e) { Debug.LogException(e); }
            // The root is attached to trParent and left inactive; the caller decides when to
            // activate it.
            go.transform.SetParent(trParent);
            go.SetActive(false);

            return go;
        }

        /// <summary>
        /// Builds this node from a dictionary, recursing into children. When async is false the
        /// method never pauses until its final yield of the counter. When async is true, counter
        /// counts nodes visited so far and is handed down to each child and read back from what the
        /// child yields, so the yield cadence spans the whole tree rather than one level.
        /// </summary>
        IEnumerator Create(Dictionary<string, object> dic, bool async, Serializer.AsyncMethod asyncMethod = Serializer.AsyncMethod.Cycles, TaskRegulator taskRegulator = null, int counter = 0, int cycles = 100) {
            name = DicTools.GetValueString(dic, "name", "EmptyGameObject");

            List<object> childrenList = DicTools.GetValue(dic, "children") as List<object>;
            List<object> componentList = DicTools.GetValue(dic, "components") as List<object>;

            int childrenCount = childrenList?.Count ?? 0;
            // A missing or non-list "children" value gives zero children, not an error.
            childrens = new SerializableGameObject[childrenCount];

            for(int i = 0; i < childrenCount; i++) {
                counter++;
                if(!async) {
                    try {
                        // A child that throws is replaced by an empty node, so one bad entry does
                        // not stop its siblings.
                        childrens[i] = new SerializableGameObject(childrenList[i] as Dictionary<string, object>);
                    } catch(Exception e) {
                        childrens[i] = new SerializableGameObject();
                        Debug.LogException(e);
                    }
                } else {
                    SerializableGameObject smi = new SerializableGameObject();
                    IEnumerator iter = smi.Create(childrenList[i] as Dictionary<string, object>, async, asyncMethod, taskRegulator, counter, cycles);
                    bool loop = true;
                    // If the child's first step throws, the slot gets an empty node and the loop
                    // is skipped.
                    try { loop = iter.MoveNext(); } catch(Exception e) { Debug.LogException(e); loop = false; childrens[i] = new SerializableGameObject(); }
                    while(loop) {
                        if(asyncMethod == Serializer.AsyncMethod.Cycles) {
                            // The child's yields are read as ints. With cycles 100 the method
                            // pauses at counters 100, 200 and so on; a counter of 0 yields null
                            // instead of an int.
                            counter = (int)iter.Current;
                            if(counter % cycles == 0) {
                                if(counter == 0) {
                                    yield return null;
                                } else {
                                    yield return counter;
                                }
                            }
                        } else if(asyncMethod == Serializer.AsyncMethod.TaskRegulator) {
                            // This mode needs a non-null taskRegulator; SerializableFromDicASync
                            // supplies one. The regulator is shared by every level, so its timing
                            // spans the whole load.
                            if(taskRegulator.ShouldYield()) {
                                yield return null;
                                taskRegulator.Restart();
                            }
                        }
                        childrens[i] = smi;
                        try { loop = iter.MoveNext(); } catch(Exception e) { Debug.LogException(e); }
                    }
                }
            }

            serializedComponents = CreateSerializableComponents(componentList);

            // The final yield hands the updated counter to the parent's loop.
            yield return counter;
        }

        /// <summary>
        /// Maps each component dictionary to a SerializableComponent by its "type" string.
        /// Transform and MeshFilter are handled here; any other type goes to
        /// Serializer.projectDeserializer when one is set and otherwise stays null. An entry that
        /// throws is logged and left null.
        /// </summary>
        static SerializableComponent[] CreateSerializableComponents(List<object> componentList) {
            int componentCount = componentList?.Count ?? 0;

            SerializableComponent[] components = new SerializableComponent[componentCount];
            bool hasTransform = false;

            for(int i = 0; i < componentCount; i++) {
                try {
                    var dic = componentList[i] as Dictionary<string, object>;
                    string t = DicTools.GetValueString(dic, "type");
                    switch(t) {
                        case "UnityEngine.Transform":
                            components[i] = new SerializableTransform(dic);
                            hasTransform = true;
                            break;
                        case "UnityEngine.MeshFilter":
                            components[i] = new SerializableMeshFilter(dic);
                            break;
                        default:
                            if(Serializer.projectDeserializer != null) {
                                components[i] = Serializer.projectDeserializer.DeserializeComponentJSON(t, dic);
                            }
                            break;
                    }
                } catch(Exception e) {
                    Debug.LogException(e);
                    components[i] = null;
                }
            }

            // Inject transform
            if(!hasTransform) {
                // Exported data drops identity transforms, so a Transform is appended when none
                // was read. Example: two entries with no Transform give a three-slot array whose
                // last slot is a default SerializableTransform.
                SerializableComponent[] newComponents = new SerializableComponent[componentCount + 1];
                Array.Copy(components, newComponents, components.Length);
                newComponents[newComponents.Length - 1] = new SerializableTransform(new Dictionary<string, object>());
                components = newComponents;
            }

            return components;
        }



        public IEnumerator SerializableFromDicASync(Dictionary<string, object> dic, Serializer.AsyncMethod asyncMethod, int asyncParam = 100, int counter = 0) {
            TaskRegulator taskRegulator = null;
            // asyncParam is divided by 1000 for the regulator, so the default 100 becomes 0.1; in
            // Cycles mode the same value is the node count between pauses.
            if(asyncMethod == Serializer.AsyncMethod.TaskRegulator) taskRegulator = new TaskRegulator((float)asyncParam / 1000, true, false);
            // Yields the inner enumerator as one item, so the load runs only if the caller drives
            // nested enumerators, as Unity's coroutine runner does.
            yield return Create(dic, true, asyncMethod, taskRegulator, counter, asyncParam);
        }






        /// <summary>
        /// Empty node with non-null arrays; it serves as a placeholder for failed children and as
        /// the target of the asynchronous fill methods.
        /// </summary>
        public SerializableGameObject() {
            childrens = new SerializableGameObject[0];
            serializedComponents = new SerializableComponent[0];
        }
        /// <summary>
        /// Captures the hierarchy depth first, each child through this same constructor.
        /// </summary>
        public SerializableGameObject(GameObject go) {
            name = go.name;
            childrens = new SerializableGameObject[go.transform.childCount];
            for(int i = 0; i < go.transform.childCount; i++) {
                childrens[i] = new SerializableGameObject(go.transform.GetChild(i).gameObject);
            }
            SerializeComponents(go);
        }

        /// <summary>
        /// Only Transform, MeshFilter and components implementing Serializer.ISerializable are
        /// kept, in GetComponents order; any other component is dropped.
        /// </summary>
        private void SerializeComponents(GameObject go) {
            var components = go.GetComponents<Component>();
            List<SerializableComponent> sc = new List<SerializableComponent>();
            for(int i = 0; i < components.Length; i++) {
                Component c = components[i];
                if(c is Transform) {
                    Transform cc = c as Transform;
                    sc.Add(new SerializableTransform(cc));
                } else if(c is MeshFilter) {
                    MeshFilter cc = c as MeshFilter;
                    sc.Add(new SerializableMeshFilter(cc));
                } else if(c is Serializer.ISerializable) {
                    sc.Add((c as Serializer.ISerializable).Serialize());
                }
            }
            serializedComponents = sc.ToArray();
        }

        /// <summary>
        /// Asynchronous counterpart of the GameObject constructor. totalChildCount is the caller's
        /// node total, used only in progress text and fractions. Nodes below the root pass their
        /// counter up by yielding ints, while the root yields null or the callback's enumerator.
        /// Parents act only on int yields.
        /// </summary>
        public IEnumerator SerializableGameObjectASync(GameObject go, Serializer.AsyncMethod asyncMethod, int asyncParameter, TaskRegulator taskRegulator, int totalChildCount, int counter = 0, Func<string, float, IEnumerator> reportProgressCallback = null) {
            name = go.name;
            int childCount = go.transform.childCount;
            childrens = new SerializableGameObject[childCount];

            // The root is recognised by counter 0, so only the top-level call may pass 0.
            bool isOrigin = counter == 0;
            counter++;
            // The first yield reports this node as counted before its children are visited.
            yield return counter;
            for(int i = 0; i < childCount; i++) {
                SerializableGameObject cs = new SerializableGameObject();
                childrens[i] = cs;
                GameObject child = go.transform.GetChild(i).gameObject;
                IEnumerator iter = cs.SerializableGameObjectASync(child, asyncMethod, asyncParameter, taskRegulator, totalChildCount, counter, reportProgressCallback);
                while(iter.MoveNext()) {
                    if(iter.Current is int) {
                        counter = (int)iter.Current;
                        if(asyncMethod == Serializer.AsyncMethod.TaskRegulator) {
                            if(taskRegulator.ShouldYield()) {
                                if(isOrigin) {
                                    if(reportProgressCallback != null) {
                                        // Capturing covers the first half of the progress bar:
                                        // with counter 50 of 200 the fraction is 50/200 × 0.5 =
                                        // 0.125.
                                        yield return reportProgressCallback(L.Get("Serializer_SerializeAsync_SerializingObjects") + "(" + counter + " / " + totalChildCount + ")", (float)counter / totalChildCount * .5f);
                                    } else {
                                        yield return null;
                                    }
                                    // The regulator restarts only at the root, after control has
                                    // returned from the pause.
                                    taskRegulator.Restart();
                                } else {
                                    yield return counter;
                                }
                            }
                        } else if(asyncMethod == Serializer.AsyncMethod.Cycles) {
                            if(counter % asyncParameter == 0) {
                                if(isOrigin) {
                                    yield return null;
                                } else {
                                    yield return counter;
                                }
                            }
                        }
                    }
                }
            }

            // Components are captured after all children, once the whole subtree is done.
            SerializeComponents(go);
        }

        public GameObject DeserializeGameObject() {
            GameObject go = new GameObject(name);
            foreach(var c in childrens) {
                if(c != null) {
                    // Each child is fully built before it is attached. The new parent still has an
                    // identity transform at that point, so the child's local values survive, and
                    // applying the parent's own transform afterwards moves the whole subtree.
                    c.DeserializeGameObject().transform.SetParent(go.transform);
                }
            }

            DeserializeComponents(ref go);

            return go;
        }

        /// <summary>
        /// Asynchronous counterpart of DeserializeGameObject. Children are created directly under
        /// their parent transform. The root stays inactive while the tree is built, then is
        /// activated and passed to goResult, which is invoked only at the root.
        /// </summary>
        public IEnumerator DeserializeGameObjectASync(Serializer.AsyncMethod asyncMethod, int asyncParameter, TaskRegulator regulator = null, int counter = 0, Transform parent = null, Action<GameObject> goResult = null) {
            bool isOrigin = counter == 0;
            GameObject go = new GameObject(name);
            if(parent != null) go.transform.SetParent(parent);
            if(isOrigin) go.SetActive(false);
            parent = go.transform;

            if(asyncMethod == Serializer.AsyncMethod.TaskRegulator && regulator == null) {
                // A regulator is created only when none was passed, with asyncParameter scaled by
                // 0.001, and is then shared with all descendants.
                regulator = new TaskRegulator(((float)asyncParameter) * .001f, true, false);
            }

            counter++;
            yield return counter;
            foreach(var c in childrens) {
                if(c != null) {
                    IEnumerator iter = c.DeserializeGameObjectASync(asyncMethod, asyncParameter, regulator, counter, parent);
                    while(iter.MoveNext()) {
                        counter = (int)iter.Current;
                        if(asyncMethod == Serializer.AsyncMethod.TaskRegulator) {
                            // Only the root consults the regulator; other levels yield their
                            // counter on every step so the root can decide when to pause.
                            if(isOrigin) {
                                if(regulator.ShouldYield()) {
                                    yield return null;
                                    regulator.Restart();
                                }
                            } else {
                                yield return counter;
                            }
                        } else if(asyncMethod == Serializer.AsyncMethod.Cycles) {
                            if(counter % asyncParameter == 0) {
                                if(isOrigin) {
                                    yield return null;
                                } else {
                                    yield return counter;
                                }
                            }
                        }
                    }
                }
            }

            // Components are applied after the children exist, matching the synchronous path.
            this.DeserializeComponents(ref go);
            if(isOrigin) {
                go.SetActive(true);
                goResult?.Invoke(go);
            }
        }

        /// <summary>
        /// Applies stored components to go and skips null entries. Transforms set local position,
        /// rotation and scale. A MeshFilter gets a freshly filled Mesh, plus a MeshRenderer, or a
        /// MeshCollider sharing that mesh when the object's name contains "space-" in any letter
        /// case. Any other entry is added by its serialized type and given its data through
        /// Serializer.ISerializable.
        /// </summary>
        static void DeserializeComponents(ref GameObject go, SerializableComponent[] serializedComponents) {
            foreach(var component in serializedComponents) {
                if(component != null) {
                    if(component is SerializableTransform) {
                        (component as SerializableTransform).Deserialize(ref go);
                    } else if(component is SerializableMeshFilter) {
                        SerializableMeshFilter s = component as SerializableMeshFilter;
                        Mesh mesh = new Mesh();
                        s.Deserialize(ref mesh);

                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        if(!go.name.ToLower().Contains("space-")) {
                            go.AddComponent<MeshRenderer>();
                        } else {
                            go.AddComponent<MeshCollider>().sharedMesh = mesh;
                        }
                    } else {
                        var newComp = go.AddComponent(component.GetSerializedType());
                        (newComp as Serializer.ISerializable).Deserialize(component);
                    }
                }
            }
        }

        void DeserializeComponents(ref GameObject go) {
            DeserializeComponents(ref go, serializedComponents);
        }


        /// <summary>
        /// Builds this node's dictionary into _exportedResult. In async mode counter works as in
        /// the capture method, and the root's progress fills the second half of the bar.
        /// </summary>
        public IEnumerator ExportData(bool async, Serializer.AsyncMethod asyncMethod = Serializer.AsyncMethod.TaskRegulator, TaskRegulator taskRegulator = null, int totalChildCount = 0, int asyncParam = 100, int counter = 0, Func<string, float, IEnumerator> reportProgressCallback = null) {
            _exportedResult = null;

            bool isOrigin = counter == 0;
            if(async) {
                isOrigin = counter == 0;
                // In async mode the node counts itself and yields at once, so the parent sees the
                // counter rise before the children run.
                counter++;
                yield return counter;
            }

            var dic = new Dictionary<string, object>();
            var childrenList = new List<object>();
            var componentList = new List<object>();


            dic["name"] = name;
            // Every exported node carries "go" set to 1.
            dic["go"] = 1;
            // Only the root gets "jsonVersion", written as 2.
            if(isOrigin) dic["jsonVersion"] = 2;

            // Childrens
            if(!async) {
                foreach(SerializableGameObject c in childrens) {
                    // Children are exported synchronously, with defaults and counter 0, and their
                    // iterators are drained at once.
                    IEnumerator childIter = c.ExportData(async, Serializer.AsyncMethod.TaskRegulator, null, 0, 100, 0, null);
                    while(childIter.MoveNext()) { }
                    childrenList.Add(c.exportedResult);
                }
            } else {
                foreach(var item in childrens) {
                    IEnumerator iter = item.ExportData(true, asyncMethod, taskRegulator, totalChildCount, asyncParam, counter, reportProgressCallback);
                    while(iter.MoveNext()) {
                        counter = (int)iter.Current;
                        if(asyncMethod == Serializer.AsyncMethod.TaskRegulator) {
                            if(taskRegulator.ShouldYield()) {
                                if(isOrigin) {
                                    if(reportProgressCallback != null) {
                                        // With counter 50 of 200 the fraction is 0.5 + 50/200 ×
                                        // 0.5 = 0.625, continuing after the capture phase.
                                        yield return reportProgressCallback(L.Get("Serializer_SerializeAsync_ToDictionaryProgress") + " (" + counter + "/" + totalChildCount + ")", .5f + ((float)counter) / totalChildCount * .5f);
                                    } else {
                                        yield return null;
                                    }
                                    taskRegulator.Restart();
                                } else {
                                    yield return counter;
                                }
                            }
                        } else {
                            // Any mode other than TaskRegulator is handled as Cycles here.
                            if(counter % asyncParam == 0) {
                                if(isOrigin) {
                                    yield return null;
                                } else {
                                    yield return counter;
                                }
                            }
                        }
                    }
                    childrenList.Add(item.exportedResult);
                }
            }
            // "children" and "components" are written only when non-empty, which matches readers
            // treating a missing key as an empty list.
            if(childrenList.Count > 0) dic["children"] = childrenList;

            // Components
            foreach(var com in serializedComponents) {
                // Null components, and components whose GetExportedData returns null, leave no
                // entry.
                object comOut = com?.GetExportedData();
                if(comOut != null) {
                    componentList.Add(comOut);
                }
            }

            if(componentList.Count > 0) dic["components"] = componentList;

            _exportedResult = dic;
        }
    }

    [Serializable]
    public abstract class SerializableComponent {
        public abstract Type GetSerializedType();
        /// <summary>
        /// The dictionary returnedby this function should not contain the "type" key.
        /// This is the GetExportedData function that have the responsibilty to add the
        /// "type" key, result of the GetSerializedType() function call.
        /// </summary>
        protected abstract object ExportData();
        /// <summary>
        /// When false, an export holding only "type" counts as empty and is dropped.
        /// </summary>
        public virtual bool IsTypeAloneEnough => true;

        /// <summary>
        /// This is the function you should call rather than the internal ExportData function
        /// </summary>
        public object GetExportedData() {
            // The three checks apply only to dictionary results; any other exported object is
            // returned unchanged.
            object export = ExportData();

            if(export is Dictionary<string, object>) {
                Dictionary<string, object> dic = export as Dictionary<string, object>;
                if(dic.Count == 0) {
                    return null;
                } else if(!dic.ContainsKey("type")) {
                    // Exports lacking "type" get the full name of GetSerializedType, for example
                    // "UnityEngine.Transform".
                    dic["type"] = GetSerializedType().ToString();
                } else if(dic.Count == 1 && !IsTypeAloneEnough) {
                    return null;
                }
            }

            return export;
        }
    }

    [Serializable]
    public class SerializableTransform : SerializableComponent {
        [SerializeField]
        public float[] position;
        [SerializeField]
        public float[] eulerAngles;
        [SerializeField]
        public float[] scale;

        public override bool IsTypeAloneEnough => false;

        /// <summary>
        /// Defaults are stored as null so they are left out of exports. Rotation is compared as a
        /// quaternion against identity but stored as local Euler angles.
        /// </summary>
        public SerializableTransform(Transform trans) {

            if(trans.localPosition != Vector3.zero) {
                position = new float[3];
                position[0] = trans.localPosition.x;
                position[1] = trans.localPosition.y;
                position[2] = trans.localPosition.z;
            } else {
                position = null;
            }

            if(trans.localRotation != Quaternion.identity) {
                eulerAngles = new float[3];
                eulerAngles[0] = trans.localEulerAngles.x;
                eulerAngles[1] = trans.localEulerAngles.y;
                eulerAngles[2] = trans.localEulerAngles.z;
            } else {
                eulerAngles = null;
            }

            if(trans.localScale != Vector3.one) {
                scale = new float[3];
                scale[0] = trans.localScale.x;
                scale[1] = trans.localScale.y;
                scale[2] = trans.localScale.z;
            } else {
                scale = null;
            }
        }

        /// <summary>
        /// Reads either separate axis keys such as posX, posY and posZ, or an array under "p", "r"
        /// or "s"; the per-axis form is checked first. A missing group stays null.
        /// </summary>
        public SerializableTransform(Dictionary<string, object> dic) {
            if(dic.ContainsKey("posX")) {
                position = new float[3];
                position[0] = DicTools.GetValueFloat(dic, "posX");
                position[1] = DicTools.GetValueFloat(dic, "posY");
                position[2] = DicTools.GetValueFloat(dic, "posZ");
            } else if(dic.ContainsKey("p")) {
                position = DicTools.GetValueListAsFloatArray(dic, "p");
            } else {
                position = null;
            }


            if(dic.ContainsKey("rotX")) {
                eulerAngles = new float[3];
                eulerAngles[0] = DicTools.GetValueFloat(dic, "rotX");
                eulerAngles[1] = DicTools.GetValueFloat(dic, "rotY");
                eulerAngles[2] = DicTools.GetValueFloat(dic, "rotZ");
            } else if(dic.ContainsKey("r")) {
                eulerAngles = DicTools.GetValueListAsFloatArray(dic, "r");
            } else {
                eulerAngles = null;
            }


            if(dic.ContainsKey("scaleX")) {
                scale = new float[3];
                scale[0] = DicTools.GetValueFloat(dic, "scaleX");
                scale[1] = DicTools.GetValueFloat(dic, "scaleY");
                scale[2] = DicTools.GetValueFloat(dic, "scaleZ");
            } else if(dic.ContainsKey("s")) {
                scale = DicTools.GetValueListAsFloatArray(dic, "s");
            } else {
                scale = null;
            }
        }

        /// <summary>
        /// Arrays that are missing or not exactly three long reset that property to its default:
        /// zero position, zero rotation, unit scale.
        /// </summary>
        public void Deserialize(ref GameObject go) {
            if(position != null && position.Length == 3) {
                go.transform.localPosition = new Vector3(position[0], position[1], position[2]);
            } else {
                go.transform.localPosition = Vector3.zero;
            }

            if(eulerAngles != null && eulerAngles.Length == 3) {
                go.transform.localEulerAngles = new Vector3(eulerAngles[0], eulerAngles[1], eulerAngles[2]);
            } else {
                go.transform.localEulerAngles = Vector3.zero;
            }

            if(scale != null && scale.Length == 3) {
                go.transform.localScale = new Vector3(scale[0], scale[1], scale[2]);
            } else {
                go.transform.localScale = Vector3.one;
            }
        }

        public override Type GetSerializedType() {
            return typeof(Transform);
        }

        protected override object ExportData() {
            var dic = new Dictionary<string, object>();
            // "type" is set here, so GetExportedData finds it present; with no other keys the
            // dictionary holds only "type" and, since IsTypeAloneEnough is false, the export is
            // dropped.
            dic["type"] = GetSerializedType().ToString();

            if(position != null && position.Length == 3) {
                // Output always uses the short array keys, even when the data was read in the
                // per-axis form.
                dic["p"] = position;
            }

            if(eulerAngles != null && eulerAngles.Length == 3) {
                dic["r"] = eulerAngles;
            }

            if(scale != null && scale.Length == 3) {
                dic["s"] = scale;
            }

            return dic;
        }
    }
}
