// Stand-in for Unity's serialized object data (Unity engine): Instantiate's copy of a hierarchy through its serialized
// fields, and the blank data Unity's deserializer gives the objects of a scene or an asset that has no file here.
// Both follow Unity's field rules (JsonUtility.SerializedFields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	/// Instantiate: copies a GameObject hierarchy (or a ScriptableObject / asset). Serialized fields are copied deep
	/// ([Serializable] classes, lists and arrays; a UnityEvent comes back without runtime listeners); references to
	/// objects inside the copied hierarchy point at their copies, others stay shared; other fields start as new.
	internal static class ObjectCloner
	{
		static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly Dictionary<Type, FieldInfo[]> s_BackingFields = new Dictionary<Type, FieldInfo[]>();

		internal static Object Clone(Object original, Transform parent, bool worldSpace)
		{
			if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
			if (srcGo == null)
			{
				if (original is ScriptableObject so)
				{
					var c = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
					CopyFields(so, c, map);
					c.name = so.name + "(Clone)";
					EngineLoop.ScriptableObjectCreated(c);
					return c;
				}
				var copy = original is Material m ? new Material(m) : (Object)s_MemberwiseClone.Invoke(original, null);
				copy.m_InstanceID = Object.NextInstanceId();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			GameObject root;
			EngineLoop.s_Quiet++;
			try
			{
				root = CloneTree(srcGo, map);
				root.name = srcGo.name + "(Clone)";
				foreach (var kv in map.ToArray()) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
				Transform st = srcGo.m_Transform, ct = root.m_Transform;
				if (st.m_Parent != null && (parent == null || worldSpace)) { ct.position = st.position; ct.rotation = st.rotation; }
				if (parent != null) ct.SetParent(parent, worldSpace);
			}
			finally { EngineLoop.s_Quiet--; }
			EngineLoop.SyncTree(root);
			EngineLoop.ChildrenChanged(parent);
			return original is GameObject ? root : map[original];
		}

		static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name, src.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
			go.m_Active = src.m_Active; go.layer = src.layer; go.tag = src.tag;
			CopyTransform(src.m_Transform, go.m_Transform);
			map[src] = go; map[src.m_Transform] = go.m_Transform;
			foreach (Component c in src.m_Components)
			{
				if (c is Transform || c.m_Destroyed) continue;
				var cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.m_GameObject = go;
				go.m_Components.Add(cc);
				if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
				if (cc is MonoBehaviour mb) EngineLoop.Register(mb);
				map[c] = cc;
			}
			foreach (Transform ch in src.m_Transform.m_Children)
			{
				Transform t = CloneTree(ch.m_GameObject, map).m_Transform;
				t.m_Parent = go.m_Transform; go.m_Transform.m_Children.Add(t);
			}
			return go;
		}
		static void CopyTransform(Transform s, Transform d)
		{
			d.m_LocalRotation = s.m_LocalRotation; d.m_LocalScale = s.m_LocalScale; d.m_LocalPosition = s.m_LocalPosition;
			if (s is RectTransform sr && d is RectTransform dr)
			{
				dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot; dr.sizeDelta = sr.sizeDelta; dr.anchoredPosition = sr.anchoredPosition;
			}
		}

		/// Serialized fields deep; for the engine's own types also the values and references it keeps in auto-properties
		/// (its native data).
		static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
		{
			foreach (FieldInfo f in JsonUtility.SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.FieldType, f.GetValue(src), map, 0));
			foreach (FieldInfo f in BackingFields(src.GetType()))
			{
				object v = f.GetValue(src);
				f.SetValue(dst, v is Object o && map.TryGetValue(o, out Object mapped) ? mapped : v);
			}
		}
		static FieldInfo[] BackingFields(Type type)
		{
			if (s_BackingFields.TryGetValue(type, out FieldInfo[] r)) return r;
			var l = new List<FieldInfo>();
			for (Type t = type; t != null && t.Assembly == typeof(Object).Assembly && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
				l.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsDefined(typeof(CompilerGeneratedAttribute), false) && !f.IsInitOnly
					&& (f.FieldType.IsValueType || f.FieldType == typeof(string) || typeof(Object).IsAssignableFrom(f.FieldType))));
			return s_BackingFields[type] = l.ToArray();
		}
		static object CopyValue(Type t, object v, Dictionary<Object, Object> map, int depth)
		{
			if (typeof(Object).IsAssignableFrom(t)) return v is Object o && map.TryGetValue(o, out Object mapped) ? mapped : v;
			if (t == typeof(string)) return v ?? "";
			Type e = JsonUtility.ElementOf(t);
			if (e != null)
			{
				object[] items = v == null ? new object[0] : ((IEnumerable)v).Cast<object>().Select(x => CopyValue(e, x, map, depth + 1)).ToArray();
				if (t.IsArray) { Array a = Array.CreateInstance(e, items.Length); Array.Copy(items, a, items.Length); return a; }
				var list = (IList)Activator.CreateInstance(t);
				foreach (object x in items) list.Add(x);
				return list;
			}
			if (JsonUtility.IsLeaf(t) || (t.IsValueType && t.Namespace == "UnityEngine") || depth > 10) return v;
			object n = JsonUtility.New(t);
			if (v != null) foreach (FieldInfo f in JsonUtility.SerializedFields(t)) f.SetValue(n, CopyValue(f.FieldType, f.GetValue(v), map, depth + 1));
			return n;
		}
	}

	/// The blank data of scene objects and assets that have no file here, as Unity's deserializer would give them:
	/// strings "", lists and arrays empty, [Serializable] classes created, and each empty reference to a component,
	/// ScriptableObject or asset filled with a blank object of the field's type. A field whose name says Prefab gets
	/// an object outside the scene, one whose name says Template an inactive child, any other an active child; art is
	/// a blank placeholder. A type already being filled further up the chain is not filled again. What the host says a
	/// scene holds beyond that (EngineHost.SceneComponents, SceneChildren, SceneAssets, SceneFieldAssets, SceneSettings) is given
	/// too.
	internal static class SceneData
	{
		/// Abstract field types and the concrete type a scene holds for them (else their only concrete type, if one).
		static readonly Dictionary<Type, Type> s_Concrete = new Dictionary<Type, Type>
		{
			{ typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshProUGUI) }, { typeof(UI.Graphic), typeof(UI.Image) }, { typeof(UI.MaskableGraphic), typeof(UI.Image) },
			{ typeof(Texture), typeof(Texture2D) }, { typeof(Audio.AudioResource), typeof(AudioClip) },
		};

		/// Fills the blank data of every component of the object (those of a type already in the chain excepted).
		internal static void FillGameObject(GameObject go, List<Type> chain)
		{
			foreach (Component c in go.m_Components.ToArray()) if (!(c is Transform) && !chain.Contains(c.GetType())) Fill(c, go, chain);
		}

		/// Fills the serialized fields of a component, ScriptableObject or [Serializable] object that owner holds.
		internal static void Fill(object target, GameObject owner, List<Type> chain)
		{
			chain.Add(target.GetType());
			foreach (FieldInfo f in JsonUtility.SerializedFields(target.GetType()))
			{
				Type t = f.FieldType, e = JsonUtility.ElementOf(t);
				object v = f.GetValue(target);
				if (t == typeof(string)) { if (v == null) f.SetValue(target, ""); }
				else if (e != null) { if (v == null) f.SetValue(target, t.IsArray ? Array.CreateInstance(e, 0) : Activator.CreateInstance(t)); }
				else if (typeof(Object).IsAssignableFrom(t)) { if ((object)v == null) f.SetValue(target, Blank(t, f.Name, owner, chain)); }
				else if (!t.IsValueType && JsonUtility.IsComposite(t) && !chain.Contains(t))
				{
					if (v == null) f.SetValue(target, v = JsonUtility.New(t));
					Fill(v, owner, chain);
				}
			}
			chain.RemoveAt(chain.Count - 1);
		}

		/// A blank object of the type for a field named name of an object that owner holds (owner null: an asset).
		internal static Object Blank(Type t, string name, GameObject owner, List<Type> chain)
		{
			if (EngineHost.SceneAssets.TryGetValue(t, out Object shared) && shared != null) return shared;
			if (EngineHost.SceneFieldAssets.TryGetValue(name, out Object named) && t.IsInstanceOfType(named)) return named;
			if (t.IsAbstract) t = s_Concrete.TryGetValue(t, out Type c) ? c : s_Concrete[t] = SingleConcrete(t);
			if (t != null && EngineHost.SceneComponents.TryGetValue(t, out Type held)) t = held;
			if (t == null || chain.Contains(t)) return null;
			if (typeof(ScriptableObject).IsAssignableFrom(t))
			{
				var so = (ScriptableObject)Activator.CreateInstance(t, true);
				so.name = name;
				Fill(so, null, chain);
				EngineLoop.ScriptableObjectCreated(so);
				return so;
			}
			if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
			{
				bool ui = owner == null || owner.m_Transform is RectTransform;
				var go = new GameObject(name, ui ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
				if (owner == null || name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0) go.m_Asset = true;
				else
				{
					go.m_Active = name.IndexOf("template", StringComparison.OrdinalIgnoreCase) < 0;
					go.m_Transform.m_Parent = owner.m_Transform; owner.m_Transform.m_Children.Add(go.m_Transform);
				}
				Component comp = t == typeof(GameObject) ? null : go.GetComponent(t) ?? go.AddComponent(t);
				foreach (var kids in EngineHost.SceneChildren)
					if (comp != null && kids.Key.IsAssignableFrom(t))
						foreach (Type[] child in kids.Value)
							if (Blank(child[0], child[0].Name, go, chain) is Component first)
								foreach (Type more in child.Skip(1)) Fill(first.gameObject.AddComponent(more), first.gameObject, chain);
				FillGameObject(go, chain);
				foreach (var set in EngineHost.SceneSettings)
					if (comp != null && set.Key.IsAssignableFrom(t)) set.Value(comp);
				return (Object)comp ?? go;
			}
			if (t == typeof(TextAsset)) return new TextAsset("") { name = name };
			if (t == typeof(Texture2D)) return new Texture2D(4, 4) { name = name };
			if (t == typeof(Sprite)) return Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
			if (t == typeof(AudioClip)) return AudioClip.Create(name, 1, 1, 44100, false);
			if (t == typeof(Material)) return new Material((Shader)null) { name = name };
			ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			return ctor != null ? (Object)ctor.Invoke(null) : null;
		}
		static Type SingleConcrete(Type abstractType)
		{
			Type[] all = abstractType.Assembly.GetTypes().Where(x => abstractType.IsAssignableFrom(x) && !x.IsAbstract && !x.IsGenericTypeDefinition).Take(2).ToArray();
			return all.Length == 1 ? all[0] : null;
		}
	}
}
