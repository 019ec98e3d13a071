using System.Collections.Generic;

using UnityEngine;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Optimise Material replace child and parent can have multiple materials
    /// This code can be added like Generic Code
    /// </summary>
    public sealed class MaterialModifier {
        /// <summary>
        /// Dictionary to save material share by all GameObject
        /// </summary>
        private static Dictionary<string, Material> s_materialDico;

        /// <summary>
        /// Initialize dictionary
        /// </summary>
        public static void InitDictionary() {
            // Call this before ReplaceMaterialShader or OptimiseMaterialShader, which use
            // s_materialDico without creating it.
            if (s_materialDico == null) {
                s_materialDico = new Dictionary<string, Material>();
            } else {
                s_materialDico.Clear();
            }
        }

        /// <summary>
        /// Destroy dictionary
        /// </summary>
        public static void DestroyDictionary() {
            // After this, InitDictionary must run again before any shader replacement.
            if (s_materialDico != null) {
                s_materialDico.Clear();
                s_materialDico = null;
            }
        }

        /// <summary>
        /// Clear dictionary but not deallocate
        /// </summary>
        public static void ResetDictionary() {
            // Keeps the instance for the next batch; cached Material copies are only dropped from
            // the dictionary, not destroyed.
            if (s_materialDico != null) {
                s_materialDico.Clear();
            }
        }

        /// <summary>
        /// Replace material by index
        /// </summary>
        /// <param name="tr">GameObject </param>
        /// <param name="oldShader">Original Shader to compare</param>
        /// <param name="newShader">Optimized Shader</param>
        public static void ReplaceMaterialShader(Transform tr, Shader oldShader, Shader newShader) {

            // Color.magenta acts as the "no colour" marker, so this overload leaves the copied
            // colour as it was.
            ReplaceMaterialShader(tr, oldShader, newShader, Color.magenta);
        }

        /// <summary>
        /// Replace only material's shader by optimized shader with a color
        /// </summary>
        /// <param name="tr">GameObject </param>
        /// <param name="oldShader">Original Shader to compare</param>
        /// <param name="newShader">Optimized Shader</param>
        /// <param name="newColor">Color for optimized Shader</param>
        /// <seealso cref="ReplaceMaterialShader(Transform, Shader, Shader)"/>
        public static void ReplaceMaterialShader(Transform tr, Shader oldShader, Shader newShader, Color newColor) {
            Renderer rd = tr.GetComponent<Renderer>();
            // The materials getter returns a new array, so edits to mats only take effect through
            // the assignment after the loop.
            if (rd != null && rd.materials != null && rd.materials.Length != 0) {
                Material[] mats = rd.materials;
                Material mat = null;
                Material newMat = null;
                int matCount = mats.Length;
                for (int i = 0; i < matCount; ++i) {
                    mat = mats[i];
                    if (mat.shader == oldShader) {
                        // The cache is keyed by material name, so a name already cached reuses the
                        // earlier copy, even one made with another newColor or from different
                        // settings.
                        if (!s_materialDico.TryGetValue(mat.name, out newMat)) {
                            newMat = new Material(mat);
                            newMat.shader = newShader;
                            // Because magenta is the marker, passing magenta can never set a
                            // magenta tint.
                            if (newColor != Color.magenta) {
                                // _Color wins over _TintColor; a material with neither keeps its
                                // copied colour.
                                if (newMat.HasProperty("_Color")) {
                                    newMat.SetColor("_Color", newColor);
                                } else if (newMat.HasProperty("_TintColor")) {
                                    newMat.SetColor("_TintColor", newColor);
                                }
                            }
                            s_materialDico.Add(mat.name, newMat);
                        }
                        // Every renderer whose material has this name ends up sharing one Material
                        // instance.
                        mats[i] = newMat;
                    }
                }
                rd.materials = mats;
            }
            // Recursion visits every child, active or not, depth first.
            foreach (Transform child in tr) {
                ReplaceMaterialShader(child, oldShader, newShader, newColor);
            }
        }

        /// <summary>
        /// Optimize all material in GameObject
        /// </summary>
        /// <param name="tr">GameObject</param>
        /// <param name="oldShader">Original Shader to compare</param>
        /// <param name="newShader">Optimized Shader</param>
        /// <param name="testColor">Color to compare</param>
        public static void OptimiseMaterialShader(Transform tr, Shader oldShader, Shader newShader, Color testColor) {
            Renderer rd = tr.GetComponent<Renderer>();
            if (rd != null && rd.materials != null && rd.materials.Length != 0) {
                Material[] mats = rd.materials;
                Material mat = null;
                Material newMat = null;
                int matCount = mats.Length;
                for (int i = 0; i < matCount; ++i) {
                    mat = mats[i];
                    // Materials on any other shader are left untouched.
                    if (mat.shader == oldShader) {
                        Color c;
                        if (mat.HasProperty("_Color")) {
                            c = mat.GetColor("_Color");
                        } else if (mat.HasProperty("_TintColor")) {
                            c = mat.GetColor("_TintColor");
                        } else {
                            // Materials with no colour property fall back to magenta, so they
                            // match only a magenta testColor.
                            c = Color.magenta;
                        }

                        // Alpha is not compared, and each channel uses the tight tolerance of
                        // Mathf.Approximately.
                        if (Mathf.Approximately(c.r, testColor.r) && Mathf.Approximately(c.g, testColor.g) && Mathf.Approximately(c.b, testColor.b))  {
                            // Shares the cache with ReplaceMaterialShader, so a name cached by
                            // either method is reused by both.
                            if (!s_materialDico.TryGetValue(mat.name, out newMat)) {
                                newMat = new Material(mat);
                                newMat.shader = newShader;
                                s_materialDico.Add(mat.name, newMat);
                            }
                            mats[i] = newMat;
                        }
                    }
                }
                rd.materials = mats;
            }
            foreach (Transform child in tr) {
                OptimiseMaterialShader(child, oldShader, newShader, testColor);
            }
        }

        /// <summary>
        /// Replace reflective probe of materials
        /// </summary>
        /// <param name="tr">GameObject</param>
        /// <param name="cubemap">Probe Cubemap of scene</param>
        public static void ReplaceCubeMapInMaterials(Transform tr, Cubemap cubemap) {
            Renderer rd = tr.GetComponent<Renderer>();
            if (rd != null) {
                Material[] mats = rd.materials;
                int count = mats.Length;
                // Materials without _Cube are skipped, and the array is written back even if
                // nothing changed.
                if (count > 0) {
                    for (int i = 0; i < count; i++) {
                        if (mats[i].HasProperty("_Cube")) {
                            mats[i].SetTexture("_Cube", cubemap);
                        }
                    }
                    rd.materials = mats;
                }
            }
            foreach (Transform child in tr) {
                ReplaceCubeMapInMaterials(child, cubemap);
            }
        }

#region LightMapping

        /// <summary>
        /// Replace material with new material if material name is the same in a GameObject
        /// </summary>
        /// <param name="tr">Transform of GameObject</param>
        /// <param name="mat">New Material</param>
        /// <param name="nameMat">Name in filter of material to replace</param>
        public static void ChangeMaterialByMaterialLM(Transform tr, Material mat, string nameMat = "") {
            // A null mat stops the whole walk, children included.
            if (mat != null) {
                Renderer rd = tr.GetComponent<Renderer>();
                if (rd != null && rd.sharedMaterial != null) {
                    // An empty nameMat replaces the first material on every renderer in the
                    // hierarchy.
                    if (string.IsNullOrEmpty(nameMat) || rd.sharedMaterial.name == nameMat) {
                        rd.material = mat;
                    }
                }

                foreach (Transform child in tr) {
                    ChangeMaterialByMaterialLM(child, mat, nameMat);
                }
            }
        }

#endregion // LightMapping

        /// <summary>
        /// Change Color of Material if name of material's color to change = name of parameter
        /// </summary>
        /// <param name="tr">GameObject</param>
        /// <param name="nameMat">Name of material's color to change</param>
        /// <param name="col">Color for material</param>
        public static void ChangeColorMaterial(Transform tr, string nameMat, Color col) {
            ChangeColorMaterial(tr, nameMat, col, "_Color");
        }

        /// <summary>
        /// Change Color of Material if name of material's color to change = name of parameter
        /// </summary>
        /// <param name="tr">GameObject</param>
        /// <param name="nameMat">Name of material's color to change</param>
        /// <param name="col">Color for material</param>
        /// <param name="sColorName">Name of Color's attribute</param>
        public static void ChangeColorMaterial(Transform tr, string nameMat, Color col, string sColorName) {
            // An empty nameMat skips this object and all of its children.
            if (!string.IsNullOrEmpty(nameMat)) {
                Renderer rd = tr.GetComponent<Renderer>();
                if (rd != null) {
                    // Outside play mode the shared material assets are edited, which changes every
                    // renderer using them. In play mode the edits go to per-renderer copies.
                    Material[] mats = (Application.isPlaying) ? rd.materials : rd.sharedMaterials;
                    if (mats != null) {
                        foreach (Material mat in mats) {
                            // Contains is a substring match, so "Wall" also matches "Wall_Dark".
                            if (mat.name.Contains(nameMat) && mat.HasProperty(sColorName)) {
                                mat.SetColor(sColorName, col);
                            }
                        }
                    }
                }

                foreach (Transform child in tr) {
                    ChangeColorMaterial(child, nameMat, col, sColorName);
                }
            }
        }

        /// <summary>
        /// Change Shader in Material if name of material = parameter
        /// </summary>
        /// <param name="tr">GameObject with material</param>
        /// <param name="shaderToChange">Shader for material</param>
        /// <param name="nameMat">Name filter to know which material to change</param>
        public static void ChangeShaderForEachMat(Transform tr, Shader shaderToChange, string nameMat) {
            if ((shaderToChange != null) && (!string.IsNullOrEmpty(nameMat))) {
                Renderer rd = tr.GetComponent<Renderer>();
                // Once a renderer matches, its children are not searched; only non-matching
                // objects recurse.
                if ((rd != null) && (rd.sharedMaterial != null) && (rd.sharedMaterial.name == nameMat)) {
                    // Only the first material's shader changes, and rd.material gives this
                    // renderer its own copy in play mode.
                    rd.material.shader = shaderToChange;
                    Debug.Log(rd.material.shader + " change to " + shaderToChange);
                } else {
                    foreach (Transform child in tr) {
                        ChangeShaderForEachMat(child, shaderToChange, nameMat);
                    }
                }
            }
        }

        /// <summary>
        /// Change Shader in Material if name of shader on material = parameter
        /// </summary>
        /// <param name="tr">GameObject with material</param>
        /// <param name="shaderToChange">Shader for material</param>
        /// <param name="shaderName">Name filter to know which material to change</param>
        public static void ChangeShaderForEachShader(Transform tr, Shader shaderToChange, string shaderName) {
            if ((shaderToChange != null) && (!string.IsNullOrEmpty(shaderName))) {
                Renderer rd = tr.GetComponent<Renderer>();
                // Same stop-on-match rule as ChangeShaderForEachMat.
                if ((rd != null) && (rd.sharedMaterial != null) && (rd.sharedMaterial.shader.name == shaderName)) {
                    rd.material.shader = shaderToChange;
                    Debug.Log(rd.material.shader + " change to " + shaderToChange);
                } else {
                    foreach (Transform child in tr) {
                        ChangeShaderForEachShader(child, shaderToChange, shaderName);
                    }
                }
            }
        }

        /// <summary>
        /// Find and change all material in scene optimized iPhone
        /// [CAREFUL DEBUG ONLY]
        /// </summary>
        public static void FindAndChangeAllUsefullMaterials() {
            // Includes assets and hidden objects that are in no scene, so the loaded material
            // assets themselves are changed.
            Material[] _materials = (Material[]) Resources.FindObjectsOfTypeAll(typeof(Material));
            
			foreach (Material item in _materials) {
				// Materials whose names start with these prefixes are skipped before their shader
				// is checked.
				if (item.name.StartsWith("Hidden") || item.name.StartsWith("__EDITOR") || item.name.StartsWith("__GUI") || item.name.StartsWith("Default")) {
					continue;
				}
				
                // Reflective shaders without "Colored" in the name become "iPhone/Diffuse". The
                // remaining reflective ones get the plain "iPhone/Reflective" shader.
                if(item.shader.name.StartsWith("iPhone/Reflective") && !item.shader.name.Contains("Colored")) {
                    Shader _shader = Shader.Find("iPhone/Diffuse");
                    item.shader = _shader;
                } else if(item.shader.name.StartsWith("iPhone/Reflective")) {
                    Shader _shader = Shader.Find("iPhone/Reflective");
                    item.shader = _shader;
                }
            }
        }
    }
}
