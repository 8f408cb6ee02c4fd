// Stand-in for Unity's UI, events, audio, particles, animation and textures (UnityEngine is not to be had here):
// plain holders of the values our scripts set and read.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { name = $"blank {width}x{height}"; }
    }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Plays nothing in this stub, unlike Unity, which plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }
    public class ParticleSystem : Component { }
    public class Animator : Behaviour { }
    public class RectTransform : Component
    {
        public Vector2 anchoredPosition;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke()
        {
            foreach (var listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class ToggleGroup : Component { }

    public class Toggle : Selectable
    {
        bool on;
        public ToggleGroup group;
        public UnityEvent onValueChanged = new UnityEvent();

        /// <summary>Turning one toggle of a group on turns the others off.</summary>
        public bool isOn
        {
            get => on;
            // Setting isOn never invokes onValueChanged in this stub, neither for this toggle nor
            // for the others in its group, unlike Unity, which invokes it when the value changes.
            set
            {
                on = value;
                if (!value || group == null) return;
                foreach (var go in Runtime.All())
                    foreach (var other in go.components)
                        if (other is Toggle toggle && toggle != this && toggle.group == group) toggle.on = false;
            }
        }
    }

    public class InputField : Selectable
    {
        public string text = "";
    }
}
