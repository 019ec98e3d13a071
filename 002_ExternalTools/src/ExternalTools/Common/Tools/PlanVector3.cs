/*
 * Holds a 3D position or offset snapped to whole centimeters. Every component write multiplies by
 * 100, rounds to the int kept in _valueInCentimeters, and stores that int divided by 100 as the
 * meter value that getters, magnitude and conversions read. Operators work on a copy and write
 * results back through the same setters, so each result is re-rounded. Equality compares only the
 * centimeter ints.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
	public struct PlanVector3
	{
		public static readonly PlanVector3 zero = new PlanVector3(0, 0, 0);
		public static readonly PlanVector3 one = new PlanVector3(1f, 1f, 1f);
		public static readonly PlanVector3 up = new PlanVector3(0f, 1f, 0f);
		public static readonly PlanVector3 down = new PlanVector3(0f, -1f, 0f);
		public static readonly PlanVector3 left = new PlanVector3(-1f, 0f, 0f);
		public static readonly PlanVector3 right = new PlanVector3(1f, 0f, 0f);
		public static readonly PlanVector3 forward = new PlanVector3(0f, 0f, 1f);
		public static readonly PlanVector3 back = new PlanVector3(0f, 0f, -1f);

		#region PlanNormalize

		//To be able to get the magnitude calculated with the rounded value
		private Vector3Int _valueInCentimeters;
		/// <summary>
		/// After every setter or constructor this equals _valueInCentimeters divided by 100, so
		/// reads never divide again.
		/// </summary>
		private Vector3 _valueInMeters;

		public float magnitude => _valueInMeters.magnitude;
		public float sqrMagnitude => _valueInMeters.sqrMagnitude;
		public Vector3 normalized => _valueInMeters.normalized;

		public Vector3Int valueInCentimeters { get => _valueInCentimeters; }

		/// <summary>
		/// Takes centimeters, not meters; zero and FromIntArray come through here, e.g. (150, 0,
		/// -20) gives 1.5, 0, -0.2 m.
		/// </summary>
		private PlanVector3(int x, int y, int z)
		{
			_valueInCentimeters = new Vector3Int(x, y, z);
			_valueInMeters = new Vector3(_valueInCentimeters.x / 100f, _valueInCentimeters.y / 100f, _valueInCentimeters.z / 100f);
		}

		public PlanVector3(float x, float y, float z) : this()
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>
		/// z stays at 0 cm from the default initializer.
		/// </summary>
		public PlanVector3(float x, float y) : this() {
			this.x = x;
			this.y = y;
		}

		public PlanVector3(Vector3 pos) : this() {
			x = pos.x; 
			y = pos.y;
			z = pos.z;
		}

		//Set round to X,Y or Z in cm, get the value in m
		public float x
		{
			get { return _valueInMeters.x; }
			// Example: 1.234 becomes 123.4, rounds to 123 cm and reads back as 1.23 m.
			set {
				//round the cm value
				value *= 100;
				_valueInCentimeters.x = Mathf.RoundToInt(value);
				_valueInMeters.x = _valueInCentimeters.x / 100f;
			}
		}
		public float y
		{
			get { return _valueInMeters.y; }
			set
			{
				//round the cm value
				value *= 100;
				_valueInCentimeters.y = Mathf.RoundToInt(value);
				_valueInMeters.y = _valueInCentimeters.y / 100f;
			}
		}
		public float z
		{
			get { return _valueInMeters.z; }
			set
			{
				//round the cm value
				value *= 100;
				_valueInCentimeters.z = Mathf.RoundToInt(value);
				_valueInMeters.z = _valueInCentimeters.z / 100f;
			}
		}

		public Vector2 GetXZVector2()
		{
			return new Vector2(_valueInMeters.x, _valueInMeters.z);
		}

		/// <summary>
		/// The normalized vector is re-rounded by the setters, so its length can differ slightly
		/// from 1: (1, 1, 0) becomes (0.71, 0.71, 0).
		/// </summary>
		public void Normalize()
		{
			_valueInMeters.Normalize();
			x = _valueInMeters.x;
			y = _valueInMeters.y;
			z = _valueInMeters.z;
		}

		#endregion

		//Auto cast for assignment
		public static implicit operator Vector3(PlanVector3 x) => x._valueInMeters;
		/// <summary>
		/// Unity's Vector3-to-Vector2 conversion keeps x and y and drops z, unlike GetXZVector2.
		/// </summary>
		public static implicit operator Vector2(PlanVector3 x) => x._valueInMeters;


		public static explicit operator PlanVector3(Vector3 v) => new PlanVector3() { x = v.x, y = v.y, z = v.z };

		/// <summary>
		/// pv3 is a copy, so the caller's value is unchanged; each product is re-rounded, e.g. 0.01
		/// m * 0.4 gives 0.4 cm, stored as 0.
		/// </summary>
		public static PlanVector3 operator *(PlanVector3 pv3, float f)
		{
			pv3.x *= f;
			pv3.y *= f;
			pv3.z *= f;
			return pv3;
		}

		public static PlanVector3 operator /(PlanVector3 pv3, float f)
		{
			pv3.x /= f;
			pv3.y /= f;
			pv3.z /= f;
			return pv3;
		}
			
		public static PlanVector3 operator *(float f, PlanVector3 pv3) => pv3 * f;


		public static PlanVector3 operator +(PlanVector3 pv3a, PlanVector3 pv3b)
		{
			pv3a.x += pv3b._valueInMeters.x;
			pv3a.y += pv3b._valueInMeters.y;
			pv3a.z += pv3b._valueInMeters.z;
			return pv3a;
		}

		/// <summary>
		/// Only each sum is rounded, e.g. 0.10 + 0.004 gives 10.4 cm, stored as 0.10 m.
		/// </summary>
		public static PlanVector3 operator +(PlanVector3 pv3a, Vector3 v3b)
		{
			pv3a.x += v3b.x;
			pv3a.y += v3b.y;
			pv3a.z += v3b.z;
			return pv3a;
		}

		public static PlanVector3 operator -(PlanVector3 pv3a, PlanVector3 pv3b)
		{
			pv3a.x -= pv3b._valueInMeters.x;
			pv3a.y -= pv3b._valueInMeters.y;
			pv3a.z -= pv3b._valueInMeters.z;
			return pv3a;
		}

		public static PlanVector3 operator -(PlanVector3 pv3a)
		{
			pv3a.x = -pv3a.x;
			pv3a.y = -pv3a.y;
			pv3a.z = -pv3a.z;
			return pv3a;
		}

		/// <summary>
		/// Values that round to the same centimeters compare equal.
		/// </summary>
		public static bool operator ==(PlanVector3 pv3a, PlanVector3 pv3b) => pv3a._valueInCentimeters == pv3b._valueInCentimeters;
		public static bool operator !=(PlanVector3 pv3a, PlanVector3 pv3b) => !(pv3a == pv3b); 

		public override bool Equals(object obj)
		{
			if (obj is PlanVector3)
			{
				return this == (PlanVector3)obj;
			}
			if (obj is Vector3)
			{
				Vector3 vect3 = (Vector3)obj;
				// Compares rounded meters exactly, so a Vector3 holding 1.234 never matches a
				// value stored as 1.23.
				return x.Equals(vect3.x) && y.Equals(vect3.y) && z.Equals(vect3.z);
			}
			if (obj is Vector3Int)
			{
				Vector3Int vectInt3 = (Vector3Int)obj;
				// Integer components are compared as meters, so Vector3Int (1, 0, 2) matches 1 m,
				// 0 m, 2 m.
				return x.Equals(vectInt3.x) && y.Equals(vectInt3.y) && z.Equals(vectInt3.z);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString() => _valueInMeters.ToString();

		public int[] ToIntArray() => new int[] { _valueInCentimeters.x, _valueInCentimeters.y, _valueInCentimeters.z };

		/// <summary>
		/// Reads the first three entries as centimeters, the inverse of ToIntArray; a shorter array
		/// throws IndexOutOfRangeException.
		/// </summary>
		public static PlanVector3 FromIntArray(int[] arr) => new PlanVector3(arr[0], arr[1], arr[2]);
	}
}
