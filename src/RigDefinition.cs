/*
 * Holds scene references for a turret rig and turns a list of recoil offsets into an offset that
 * follows elapsed time.
 */
using UnityEngine;

namespace ToDoBattle
{
    public sealed class RigDefinition : MonoBehaviour
    {
        public Transform turret;
        public Transform slide;
        public Transform muzzle;
        public Vector3[] recoilSamples;
        public float recoilDuration;

        /// <summary>
        /// Example: five samples over 0.2 s at elapsed 0.05 give progress 1.0, so samples[1];
        /// elapsed 0.2 or later gives the last sample, and fewer than two samples give zero.
        /// </summary>
        public Vector3 Recoil(float elapsed)
        {
            if (recoilSamples == null || recoilSamples.Length < 2)
            {
                return Vector3.zero;
            }
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, recoilDuration)) * (recoilSamples.Length - 1);
            int index = Mathf.FloorToInt(progress);
            return Vector3.Lerp(recoilSamples[index], recoilSamples[Mathf.Min(index + 1, recoilSamples.Length - 1)], progress - index);
        }
    }
}
