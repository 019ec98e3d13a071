/*
 * Declares two empty types, a plain class and a MonoBehaviour.
 */
namespace ExternalTools.Common.WebGL {
	using UnityEngine;

	public class WebGLCommunication {
	}

	public class WebGLCommunicationBehaviourScript : MonoBehaviour {
	}
}
