/*
 * Validates and repairs a deserialized game-object tree held as nested string-keyed dictionaries,
 * recording each problem in dataSanitizationErrors. SanitizeData first fills _testsToRun, a map
 * from "gameObject" or a component type name to a list of check actions, then runs the game-object
 * checks on the root. Those checks look up component checks by each component's "type" and recurse
 * into children unless children are ignored. Most checks repair the dictionary in place by writing
 * back corrected arrays, substituting defaults or removing entries. An exception in one check is
 * logged and recorded, and the remaining checks still run.
 */
using ExternalTools.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static ExternalTools.Common.Tools.DicTools;

namespace ExternalTools.Common.Tools
{
	using UtilsArray = ExternalTools.Tools.UtilsArray;
	//version 2
	public class SerializerVersion2Tools : SerializerVersionTools
	{
		public SerializerVersion2Tools(ref Dictionary<string, object> jsonData, bool ignoreChildren = false) : base(ref jsonData, ignoreChildren) { }

		/// <summary>
		/// The tests must be built before TestGameObject, since it and CheckComponents read
		/// _testsToRun.
		/// </summary>
		public override void SanitizeData()
		{
			BuildTestsToRun();
			TestGameObject(_jsonData);
		}

		/// <summary>
		/// Empty: no conversion from an earlier format is done at this version.
		/// </summary>
		public override void UpdateFromPreviousVersion() { }

		/// <summary>
		/// Runs each game-object check in turn on one node; a throwing check is logged and recorded
		/// with a null message, and the following checks still run. CheckChildren calls back into
		/// this method for each child, so the tree is walked depth first.
		/// </summary>
		protected virtual void TestGameObject(Dictionary<string, object> gameObject)
		{
			foreach (Action<Dictionary<string, object>> action in _testsToRun["gameObject"])
			{
				try
				{
					action(gameObject);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					dataSanitizationErrors.Add(new Error(null, gameObject, DataError.Unknown, false));
				}
			}
		}

		/// <summary>
		/// Component check keys are full type names matched against each component's "type" string.
		/// Clear is needed because Dictionary.Add throws on a key that is already present.
		/// </summary>
		protected virtual void BuildTestsToRun()
		{
			_testsToRun.Clear();
			_testsToRun.Add("gameObject", BuildGameObjectTests());
			_testsToRun.Add("UnityEngine.MeshFilter", BuildMeshFilterTests());
			_testsToRun.Add("UnityEngine.Transform", BuildTransformTests());
			_testsToRun.Add("ExternalTools.Common.Building3D.DesignerIFCInfos", BuildDesignerIFCInfosTests());
		}

		protected virtual List<Action<Dictionary<string, object>>> BuildGameObjectTests()
		{
			List<Action<Dictionary<string, object>>> gameObjectTestList = new List<Action<Dictionary<string, object>>>();
			gameObjectTestList.Add(CheckName);
			gameObjectTestList.Add(CheckComponents);
			// With _ignoreChildren set, only the node passed in is checked.
			if (!_ignoreChildren)
			{
				gameObjectTestList.Add(CheckChildren);
			}
			return gameObjectTestList;
		}

		protected virtual void CheckName(Dictionary<string, object> dic)
		{
			// A missing name, or one literally equal to the sentinel "ERROR", is replaced.
			if (GetValueString(dic, "name", "ERROR") == "ERROR")
				dic["name"] = "DefaultName";
		}

		protected virtual void CheckComponents(Dictionary<string, object> dic)
		{
			List<object> componentsList = GetValueList(dic, "components");
			if (componentsList != null)
			{
				// Iterates a snapshot so that removing a bad component from the live list does not
				// break the enumeration.
				foreach (object ocomponent in componentsList.ToArray())
				{
					try
					{
						if (ocomponent is Dictionary<string, object> component)
						{
							string type = GetValueString(component, "type", "ERROR");
							// A type string with no registered checks is handled like an
							// unreadable type, and the component is dropped.
							if (type != "ERROR" && _testsToRun.ContainsKey(type))
							{
								foreach (Action<Dictionary<string, object>> action in _testsToRun[type])
								{
									try
									{
										action(component);
									}
									catch (Exception e)
									{
										Debug.LogException(e);
										dataSanitizationErrors.Add(new Error($"Unhandled error in component {type} at function {action.Method.Name}", dic, DataError.CorruptedComponent));
										componentsList.Remove(ocomponent);
										// Once the component is removed, its remaining checks are
										// skipped.
										break;
									}
								}
							}
							else
							{
								dataSanitizationErrors.Add(new Error("Couldn't read type", dic, DataError.CorruptedComponent));
								componentsList.Remove(ocomponent);
							}
						}
						else
						{
							dataSanitizationErrors.Add(new Error("Couldn't read component", dic, DataError.CorruptedComponent));
							componentsList.Remove(ocomponent);
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Exception when reading component", dic, DataError.CorruptedComponent));
						componentsList.Remove(ocomponent);
					}
				}
			}
		}

		/// <summary>
		/// Each child must itself be a dictionary; a child that fails the cast is logged and
		/// recorded but stays in the list.
		/// </summary>
		protected virtual void CheckChildren(Dictionary<string, object> dic)
		{
			if (dic.ContainsKey("children"))
			{
				List<object> children = GetValueList(dic, "children");
				foreach (object ochild in children)
				{
					try
					{
						TestGameObject((Dictionary<string, object>)ochild);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Couldn't read child", dic, DataError.CorruptedChild, false));
					}
				}
			}
		}

		protected virtual List<Action<Dictionary<string, object>>> BuildDesignerIFCInfosTests()
		{
			List<Action<Dictionary<string, object>>> designerIFCInfosTestList = new List<Action<Dictionary<string, object>>>();
			designerIFCInfosTestList.Add(CheckAStar);
			return designerIFCInfosTestList;
		}

		/// <summary>
		/// Works in two passes. First each entry of "aStarFlags" is checked: non-dictionaries,
		/// flags whose position is not three finite floats, and flags without a floor are removed,
		/// while missing or duplicate IDs get a fresh ID. The surviving IDs are then used to drop
		/// references to vanished flags from each space in "aStarSpace". A missing list records
		/// NoAStar and stops.
		/// </summary>
		private void CheckAStar(Dictionary<string, object> obj)
		{
			List<object> flagsList = GetValueList(obj, "aStarFlags");
			if (flagsList == null)
			{
				dataSanitizationErrors.Add(new Error("No AStar data", obj, DataError.NoAStar));
				return;
			}
			// Holds the IDs of the flags kept so far; the space pass uses it to accept only
			// references to surviving flags.
			HashSet<int> ids = new HashSet<int>();
			bool changed = false;
			for (int i = 0; i < flagsList.Count; i++)
			{
				Dictionary<string, object> flag = null;
				try
				{
					flag = (Dictionary<string, object>)flagsList[i];
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					dataSanitizationErrors.Add(new Error("Invalid Flag", obj, DataError.CorruptedAStarFlag));
					// Decrementing i after RemoveAt keeps the next element, now shifted into slot
					// i, from being skipped.
					flagsList.RemoveAt(i); i--;
					changed = true;
				}

				if (flag != null)
				{
					// -1 means a missing ID here, and just below it also marks a duplicate.
					int id = GetValueInt32(flag, "ID", -1);
					if (ids.Contains(id))
						id = -1;
					else
						ids.Add(id);

					if (id == -1)
					{
						dataSanitizationErrors.Add(new Error("Invalid Flag ID", flag, DataError.AStarFlagID));
						// Replacement IDs count down from int.MaxValue by index, e.g. a bad ID at
						// index 2 becomes 2147483645.
						id = int.MaxValue - i;
						flag["ID"] = id;
						ids.Add(id);
						changed = true;
					}

					try
					{
						float[] position = GetValueListAsFloatArray(flag, "p");
						if (position.Length != 3)
						{
							dataSanitizationErrors.Add(new Error("Invalid Flag Position (Count)", flag, DataError.AStarFlagPosition));
							flagsList.RemoveAt(i); i--;
							// The ID was already added to ids above, so it must be taken out again
							// when its flag is removed.
							ids.Remove(id);
							changed = true;
							continue;
						}

						foreach (float value in position)
						{
							if (float.IsInfinity(value) || float.IsNaN(value))
							{
								dataSanitizationErrors.Add(new Error("Invalid Flag Position (Infinity/NaN)", flag, DataError.AStarFlagPosition));
								// Removal happens once for the flag, and the cleared flag makes the
								// later steps skip it.
								flagsList.RemoveAt(i); i--;
								ids.Remove(id);
								changed = true;
								flag = null;
								break;
							}
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Invalid Flag Position (crash)", flag, DataError.CorruptedAStarFlag));
						flagsList.RemoveAt(i); i--;
						ids.Remove(id);
						changed = true;
						continue;
					}
					// Set to null by the NaN or infinity branch, whose break only leaves the inner
					// foreach.
					if (flag == null)
						continue;

					try
					{
						int floor = GetValueInt32(flag, "f", -1);
						if (floor == -1)
						{
							dataSanitizationErrors.Add(new Error("Invalid Flag Floor", flag, DataError.AStarFlagPosition));
							flagsList.RemoveAt(i); i--;
							ids.Remove(id);
							changed = true;
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Invalid Flag Floor (crash)", flag, DataError.CorruptedAStarFlag));
						flagsList.RemoveAt(i); i--;
						ids.Remove(id);
						changed = true;
					}
				}
			}
			if (changed)
			{
				// Writes the edited list back under its key.
				obj["aStarFlags"] = flagsList;
			}

			bool changedSpaces = false;
			{
				List<object> aStarSpace = GetValueList(obj, "aStarSpace");
				if (aStarSpace == null)
				{
					dataSanitizationErrors.Add(new Error("No AStar space data", obj, DataError.NoAStar));
					return;
				}
				for (int i = 0; i < aStarSpace.Count; i++)
				{
					Dictionary<string, object> space = null;
					try
					{
						space = (Dictionary<string, object>)aStarSpace[i];
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Crash when reading space", obj, DataError.CorruptedAStarSpace));
						changedSpaces = true;
						aStarSpace.RemoveAt(i); i--;
						continue;
					}

					try
					{
						bool changedFlags = false;
						// Copied into a List so that individual references can be removed.
						List<int> flags = new List<int>(GetValueListAsIntArray(space, "flags"));
						for (int j = 0; j < flags.Count; j++)
						{
							// A reference is kept only if its ID survived the flag pass,
							// renumbered IDs included.
							if (!ids.Contains(flags[j]))
							{
								dataSanitizationErrors.Add(new Error("Flag pointed at doesn't exist", space, DataError.CorruptedAStarSpace));
								changedFlags = true;
								changedSpaces = true;
								flags.RemoveAt(j); j--;
							}
						}
						if (changedFlags)
						{
							space["flags"] = flags.ToArray().ToObjectsList();
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Crash when reading flags", space, DataError.CorruptedAStarSpace));
						changedSpaces = true;
						// A space whose flag references cannot be read is removed as a whole.
						aStarSpace.RemoveAt(i); i--;
					}
				}
				if (changedSpaces)
				{
					obj["aStarSpace"] = aStarSpace;
				}
			}
		}

		/// <summary>
		/// Vertices come first because the triangle, normal and color checks size their work with
		/// GetVerticesCount, which reads the "vK" that CheckVertices may rewrite.
		/// </summary>
		protected virtual List<Action<Dictionary<string, object>>> BuildMeshFilterTests()
		{
			List<Action<Dictionary<string, object>>> meshFilterTestList = new List<Action<Dictionary<string, object>>>();
			meshFilterTestList.Add(CheckVertices);
			meshFilterTestList.Add(CheckTriangles);
			meshFilterTestList.Add(CheckNormals);
			meshFilterTestList.Add(CheckColors);
			return meshFilterTestList;
		}

		/// <summary>
		/// "v" holds flat floats and "vK" holds keys that are checked against the float count of
		/// "v"; the length of "vK" is what GetVerticesCount reports as the vertex count.
		/// </summary>
		protected virtual void CheckVertices(Dictionary<string, object> dic)
		{
			float[] vertices = GetValueListAsFloatArray(dic, "v");
			int[] verticesKeys = GetValueListAsIntArray(dic, "vK");
			if (vertices == null || verticesKeys == null)
			{
				dataSanitizationErrors.Add(new Error("No vertices data", dic, DataError.NoVertices, false));
				return;
			}

			// Pads a short array with zeros up to the next multiple of three, e.g. 7 floats get 2
			// zeros and become 9.
			int rest = vertices.Length % 3;
			if (rest != 0)
			{
				float[] verticesCorrected = new float[vertices.Length + (3 - rest)];
				Array.Copy(vertices, verticesCorrected, vertices.Length);
				for (int i = 0; i < (3 - rest); i++)
				{
					verticesCorrected[vertices.Length + i] = 0;
				}
				vertices = verticesCorrected;
				dataSanitizationErrors.Add(new Error("corrupted vertices position : not multiple of 3", dic, DataError.CorruptedVertices));
				dic["v"] = vertices.ToObjectsList();
			}

			//check for nan and inf, replace by previous value
			bool verticesAreCorrupted = false;
			for (int i = 0; i < vertices.Length; i++)
			{
				if (float.IsNaN(vertices[i]) || float.IsInfinity(vertices[i]))
				{
					verticesAreCorrupted = true;
					dataSanitizationErrors.Add(new Error("Corrupted vertex", dic, DataError.FloatNaNOrInfinity));
					if (i > 0)
					{
						// A NaN or infinite value takes the preceding value, already repaired if
						// needed; index 0 takes the last element instead, or 0 if that is also invalid.
						vertices[i] = vertices[i - 1];
					}
					else
					{
						vertices[i] = float.IsNaN(vertices[vertices.Length - 1]) || float.IsInfinity(vertices[vertices.Length - 1]) ? 0 : vertices[vertices.Length - 1];
					}
				}
			}
			if (verticesAreCorrupted)
			{
				dic["v"] = vertices.ToObjectsList();
			}

			// CheckPointerKeysValidity repairs the keys in place through ref and returns false
			// when it changed any, which is the only case that rewrites "vK".
			if (CheckPointerKeysValidity(dic, vertices.Length, ref verticesKeys) == false)
			{
				dic["vK"] = verticesKeys.ToObjectsList();
			}
		}

		/// <summary>
		/// Colors come either as a direct list under "c" or as a palette "cp" with keys "cK",
		/// sequence-encoded when "cKSeq" is true; "c" wins when both exist. Every failure falls
		/// back to a single white color through DefaultColorToWhite.
		/// </summary>
		protected virtual void CheckColors(Dictionary<string, object> dic)
		{
			if (dic.ContainsKey("c"))
			{
				float[] colors = GetValueListAsFloatArray(dic, "c");
				if (IsColorPaletteValid(colors, dic) == false)
				{
					DefaultColorToWhite(dic);
					return;
				}
			}
			else if (dic.ContainsKey("cp"))
			{
				float[] colors = GetValueListAsFloatArray(dic, "cp");
				int[] colorKeys = GetValueListAsIntArray(dic, "cK");
				bool cKSeq = GetValueBool(dic, "cKSeq", false);

				// Check if the color palette is valid
				if (IsColorPaletteValid(colors, dic) == false)
				{
					DefaultColorToWhite(dic);
					return;
				}

				if (cKSeq)
				{
					try
					{
						// Keys are expanded before validation so that each entry is a palette
						// index; they are re-encoded only when changed.
						colorKeys = UtilsArray.Desequentialize(colorKeys);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						dataSanitizationErrors.Add(new Error("Can't desequentialize sequence of colorKeys", dic, DataError.CantDesequentialize));
						DefaultColorToWhite(dic);
						return;
					}
				}

				// Keys are bounded by colors.Length, the number of floats in the palette.
				if (CheckPointerKeysValidity(dic, colors.Length, ref colorKeys) == false)
				{
					dic["cK"] = cKSeq ? UtilsArray.Sequentialize(colorKeys) : colorKeys;
				}

				// After expansion there must be exactly one key per vertex.
				if (colorKeys.Length != GetVerticesCount(dic))
				{
					dataSanitizationErrors.Add(new Error("Color count doesn't match vertices count", dic, DataError.ColorCount));
					DefaultColorToWhite(dic);
					return;
				}

			}
		}

		/// <summary>
		/// Normals use "n" and "nK", with "nKSeq" marking sequence-encoded keys. Keys that cannot
		/// be decoded remove all three entries. NaN or infinite components become 0, and a key
		/// count that differs from the vertex count is truncated or padded with key 0.
		/// </summary>
		protected virtual void CheckNormals(Dictionary<string, object> dic)
		{
			float[] normals = GetValueListAsFloatArray(dic, "n");
			int[] normalKeys = GetValueListAsIntArray(dic, "nK");
			bool nKSeq = GetValueBool(dic, "nKSeq", false);
			if (normals == null || normalKeys == null)
			{
				dataSanitizationErrors.Add(new Error("Missing normals data", dic, DataError.missingNormals, false));
				return;
			}

			if (nKSeq)
			{
				try
				{
					normalKeys = UtilsArray.Desequentialize(normalKeys);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					dataSanitizationErrors.Add(new Error("Can't desequentialize sequence of normalKeys", dic, DataError.CantDesequentialize));
					dic.Remove("n");
					dic.Remove("nK");
					dic.Remove("nKSeq");
					return;
				}
			}

			if (CheckPointerKeysValidity(dic, normals.Length, ref normalKeys) == false)
			{
				dic["nK"] = nKSeq ? UtilsArray.Sequentialize(normalKeys) : normalKeys;
			}

			bool normalModified = false;
			for (int i = 0; i < normals.Length; i++)
			{
				if (float.IsNaN(normals[i]) || float.IsInfinity(normals[i]))
				{
					normals[i] = 0;
					dataSanitizationErrors.Add(new Error("Nan or infinity normal", dic, DataError.FloatNaNOrInfinity));
					normalModified = true;
				}
			}
			if (normalModified)
			{
				dic["n"] = normals.ToObjectsList();
			}

			int verticesCount = GetVerticesCount(dic);
			if (normalKeys.Length != GetVerticesCount(dic))
			{
				dataSanitizationErrors.Add(new Error("Normals count doesn't match vertices count", dic, DataError.NormalsCount));
				// e.g. 5 keys for 8 vertices keep those 5 and add 3 zeros; 10 keys for 8 vertices
				// keep only the first 8.
				int[] goodNormKeys = new int[verticesCount];
				for (int i = 0; i < goodNormKeys.Length; i++)
				{
					if (i < normalKeys.Length)
						goodNormKeys[i] = normalKeys[i];
					else
						goodNormKeys[i] = 0;
				}
				normalKeys = goodNormKeys;
				if (nKSeq)
					goodNormKeys = UtilsArray.Sequentialize(goodNormKeys);
				dic["nK"] = goodNormKeys.ToObjectsList();
			}
		}

		/// <summary>
		/// A missing or unreadable "t" is only recorded. An array whose length is not a multiple of
		/// three is padded, and any index outside 0 to vertexCount-1 is set to 0.
		/// </summary>
		protected virtual void CheckTriangles(Dictionary<string, object> dic)
		{
			if (dic.ContainsKey("t") == false)
			{
				dataSanitizationErrors.Add(new Error("No triangles", dic, DataError.NoMeshTriangles, false));
				return;
			}

			int[] triangles = GetValueListAsIntArray(dic, "t");
			if (triangles == null)
			{
				dataSanitizationErrors.Add(new Error("triangles array is corrupted", dic, DataError.NoMeshTriangles, false));
				return;
			}

			if (triangles.Length % 3 != 0)
			{
				dataSanitizationErrors.Add(new Error("triangles array isn't a multiple of 3", dic, DataError.CorruptedTriangles));
				// e.g. length 7: rest is 2, the array grows to 9, and filling from the end gives
				// slot 8 the value 0 and slot 7 the value 1.
				int rest = 3 - (triangles.Length % 3);
				int[] goodTriangles = new int[triangles.Length + rest];
				Array.Copy(triangles, goodTriangles, triangles.Length);
				for (int i = 0; i < rest; i++)
				{
					goodTriangles[goodTriangles.Length - 1 - i] = i;
				}
				triangles = goodTriangles;
				dic["t"] = triangles.ToObjectsList();
			}

			// Reads "vK" again, so it sees any repair CheckVertices made earlier in the list.
			int verticesCount = GetVerticesCount(dic);
			bool corrupted = false;
			for (int i = 0; i < triangles.Length; i++)
			{
				if (triangles[i] >= verticesCount || triangles[i] < 0)
				{
					dataSanitizationErrors.Add(new Error($"triangle points to vertice #{triangles[i]} but we only have {verticesCount} vertices", dic, DataError.CorruptedTriangles));
					triangles[i] = 0;
					corrupted = true;
				}
			}
			if (corrupted)
				dic["t"] = triangles.ToObjectsList();
		}

		/// <summary>
		/// The vertex count is the length of the key array, or 0 when "vK" is missing or
		/// unreadable.
		/// </summary>
		protected virtual int GetVerticesCount(Dictionary<string, object> dic)
		{
			int[] verticesKeys = GetValueListAsIntArray(dic, "vK");
			return verticesKeys != null ? verticesKeys.Length : 0;
		}

		/// <summary>
		/// Returns true when every key is below valuesCount, false if any had to be replaced.
		/// Example with valuesCount 4 and keys {5,1,7}: index 0 would take the last key 7, also out
		/// of range, so it gets 0; index 2 takes keys[1]; the result is {0,1,1}.
		/// </summary>
		private bool CheckPointerKeysValidity(Dictionary<string, object> dic, int valuesCount, ref int[] keys)
		{
			//remove bad keys and replace them by previous good key
			bool modified = false;
			for (int i = 0; i < keys.Length; i++)
			{
				if (keys[i] >= valuesCount)
				{
					modified = true;
					dataSanitizationErrors.Add(new Error("Key points to a non-existing value", dic, DataError.MissingPointerKey));
					if (i > 0)
					{
						keys[i] = keys[i - 1];
					}
					else
					{
						// At index 0 the last key is used, or 0 when that key is also out of range.
						keys[i] = keys[keys.Length - 1] < valuesCount ? keys[keys.Length - 1] : 0;
					}
				}
			}
			return !modified;
		}

		private static void DefaultColorToWhite(Dictionary<string, object> dic)
		{
			// Writes one RGBA white and drops the palette keys, so later readers see only the
			// direct form.
			dic["c"] = new object[] { 1, 1, 1, 1 };
			if (dic.ContainsKey("cp"))
			{
				dic.Remove("cp");
				dic.Remove("cK");
				dic.Remove("cKSeq");
			}
		}

		private bool IsColorPaletteValid(float[] color, Dictionary<string, object> JSON)
		{
			// The palette must be non-empty and made of whole RGBA quadruples; a single NaN or
			// infinite channel rejects the whole palette.
			if (color.Length == 0 || color.Length % 4 != 0)
			{
				dataSanitizationErrors.Add(new Error("Color Palette size is wrong", JSON, DataError.CorruptedPalette));
				return false;
			}

			for (int i = 0; i < color.Length; i += 4)
			{
				if (float.IsNaN(color[i]) || float.IsInfinity(color[i])
					|| float.IsNaN(color[i + 1]) || float.IsInfinity(color[i + 1])
					|| float.IsNaN(color[i + 2]) || float.IsInfinity(color[i + 2])
					|| float.IsNaN(color[i + 3]) || float.IsInfinity(color[i + 3]))
				{
					dataSanitizationErrors.Add(new Error("Color Palette contents is wrong", JSON, DataError.CorruptedPalette));
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Shared static defaults that are only read here.
		/// </summary>
		private static float[] default_position = new float[] { 0, 0, 0 };
		private static float[] default_rotation = new float[] { 0, 0, 0 };
		private static float[] default_scale = new float[] { 1, 1, 1 };

		protected virtual List<Action<Dictionary<string, object>>> BuildTransformTests()
		{
			List<Action<Dictionary<string, object>>> transformTestList = new List<Action<Dictionary<string, object>>>();
			transformTestList.Add(CheckTransform);
			return transformTestList;
		}

		protected virtual void CheckTransform(Dictionary<string, object> dic)
		{
			CheckTransformValues(dic, "p", default_position);
			CheckTransformValues(dic, "r", default_rotation);
			CheckTransformValues(dic, "s", default_scale);
		}

		/// <summary>
		/// A missing key is left untouched. An array of the wrong length is truncated or padded
		/// from defaultValues, e.g. a scale of {2} becomes {2,1,1}. Each NaN or infinite entry is
		/// then replaced by its default and the array is read again.
		/// </summary>
		protected virtual void CheckTransformValues(Dictionary<string, object> dic, string key, float[] defaultValues)
		{
			if (dic.ContainsKey(key) == true)
			{
				float[] values = GetValueListAsFloatArray(dic, key);
				if (values.Length != defaultValues.Length)
				{
					dataSanitizationErrors.Add(new Error($"transform's {key} doesn't have {defaultValues.Length} values", dic, DataError.CorruptedTransform));
					object[] cleanupValues = new object[defaultValues.Length];
					for (int i = 0; i < defaultValues.Length; i++)
					{
						if (i < values.Length)
						{
							cleanupValues[i] = values[i];
						}
						else
						{
							cleanupValues[i] = defaultValues[i];
						}
					}
					// Stored as object[] and read back so that values matches what the dictionary
					// now holds.
					dic[key] = cleanupValues;
					values = GetValueListAsFloatArray(dic, key);
				}
				for (int i = 0; i < defaultValues.Length; i++)
				{
					if (float.IsNaN(values[i]) || float.IsInfinity(values[i]))
					{
						dataSanitizationErrors.Add(new Error($"transform value is NaN or Infinity", dic, DataError.FloatNaNOrInfinity));
						object[] cleanupValues = new object[defaultValues.Length];
						for (int j = 0; j < defaultValues.Length; j++)
						{
							if (j != i)
								cleanupValues[j] = values[j];
							else
								cleanupValues[j] = defaultValues[j];
						}
						dic[key] = cleanupValues;
						values = GetValueListAsFloatArray(dic, key);
						i = 0;
					}
				}
			}
		}
	}
}
