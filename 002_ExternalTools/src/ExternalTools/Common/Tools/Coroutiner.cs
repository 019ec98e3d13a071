/*
 * Static forwarder that starts and stops coroutines on the MonoBehaviour assigned to instance.
 * instance must be set beforehand, and arg2 is ignored.
 */
using System.Collections;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    public class Coroutiner
    {

        public static MonoBehaviour instance;

        public static Coroutine StartCoroutine(IEnumerator arg1, string arg2 = "")
        {
            return instance.StartCoroutine(arg1);
        }

        public static void StopCoroutine(Coroutine arg1)
        {
            instance.StopCoroutine(arg1);
        }
    }   
}
