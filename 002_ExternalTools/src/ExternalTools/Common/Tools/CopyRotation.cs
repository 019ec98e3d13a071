/*
 * Each frame, copies the chosen Euler axes of a target's rotation, plus an offset, onto this
 * object. Axes that are not copied keep this object's own angle.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
	/// <summary>
	/// The high execution order makes this LateUpdate run after scripts with lower orders, so it
	/// reads the target's rotation after those scripts have changed it.
	/// </summary>
	[DefaultExecutionOrder(5000)]
	public class CopyRotation : MonoBehaviour
	{
		public Transform target;

		public bool copyX;
		public bool copyY;
		public bool copyZ;

		public Vector3 offset;

		private void LateUpdate()
        {
			if (target != null)
			{
				transform.rotation = Quaternion.Euler(new Vector3(
                    copyX ? target.rotation.eulerAngles.x + offset.x : transform.rotation.eulerAngles.x,
                    copyY ? target.rotation.eulerAngles.y + offset.y : transform.rotation.eulerAngles.y,
                    copyZ ? target.rotation.eulerAngles.z + offset.z : transform.rotation.eulerAngles.z)
                );
            }
        }
	}
}
