/*
 * Plays a one-shot clip in 3D at a point that moves with a transform, and removes it when the clip
 * ends. A wall between the listener and the point muffles it.
 */
using UnityEngine;

namespace YeahOkay
{
    internal static class ModAudio
    {
        internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position, float volume, float range, float pitch)
        {
            GameObject go = new GameObject("ModAudio " + clip.name);
            go.transform.SetParent(follow, true);
            go.transform.position = position;

            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.maxDistance = range;

            // The line is checked once, when it starts; the followed object's own colliders do not
            // count as a wall.
            Camera listener = Camera.main;
            bool blocked = listener != null && Physics.Linecast(listener.transform.position, position, out RaycastHit hit) &&
                !hit.collider.transform.IsChildOf(follow);
            go.AddComponent<AudioLowPassFilter>().cutoffFrequency = blocked ? 1200f : 22000f;

            source.Play();
            Object.Destroy(go, clip.length / Mathf.Abs(pitch));
            return source;
        }
    }
}
