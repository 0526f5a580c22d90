// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, TextMeshPro), which is not rebuilt
// here: values and events as in Unity, with nothing drawn. Setting a value that changes raises its
// onValueChanged, as Unity does.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public struct SpriteState
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public SpriteState spriteState { get; set; }

        public Image image
        {
            get { return GetComponent<Image>(); }
        }

        public void Select()
        {
            // With no enabled EventSystem this throws, whereas Unity's Select just returns.
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        private bool current;

        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        public bool isOn
        {
            get { return current; }
            set
            {
                if (current != value)
                {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class Slider : Selectable
    {
        private float current;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        /// <summary>
        /// The value is stored as given, with no range, while Unity clamps a slider's value to its
        /// minValue and maxValue.
        /// </summary>
        public float value
        {
            get { return current; }
            set
            {
                if (current != value)
                {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Password
        }

        private string current = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public ContentType contentType { get; set; }

        public string text
        {
            get { return current; }
            set
            {
                if (current != (value ?? ""))
                {
                    current = value ?? "";
                    onValueChanged.Invoke(current);
                }
            }
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int current;

        public List<OptionData> options { get; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        public int value
        {
            get { return current; }
            set
            {
                if (current != value)
                {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public UnityEvent<Vector2> onValueChanged { get; } = new UnityEvent<Vector2>();
        public float verticalNormalizedPosition { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
