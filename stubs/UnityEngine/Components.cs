// Stand-in for the engine's built-in components that the game's scripts use: SpriteRenderer,
// Animator, AudioClip, AudioSource, ParticleSystem, the 2D colliders, Camera and Screen. Nothing is
// drawn or heard: each keeps the state that the scripts set, so that a run can show it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class SpriteRenderer : Component
    {
        public Color color;
        public Bounds bounds;
    }

    /// <summary>
    /// Keeps the last state played and the bools that were set.
    /// </summary>
    public class Animator : Behaviour
    {
        public string state = "";
        public readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void Play(string stateName)
        {
            state = stateName;
        }

        public void SetBool(string boolName, bool value)
        {
            bools[boolName] = value;
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool mute;
        public bool loop;
        public float pitch = 1f;
        public bool isPlaying;

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class ParticleSystem : Component
    {
        public Color startColor;
        public bool isPlaying;

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public class CircleCollider2D : Collider2D
    {
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        /// <summary>
        /// The first active camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                GameObject cameraObject = GameObject.FindWithTag("MainCamera");
                return cameraObject is null ? null : cameraObject.GetComponent<Camera>();
            }
        }

        public float aspect
        {
            get { return (float)Screen.width / Screen.height; }
        }
    }

    public static class Screen
    {
        public static int width = 1080;
        public static int height = 1920;
    }
}
