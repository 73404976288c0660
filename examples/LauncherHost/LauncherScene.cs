// The start program's stand-in for the launcher scene, which Unity would load: one GameObject with
// the real LauncherSceneController, and an object for each of its serialized fields, named after it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DraroVik.NoblesLauncher.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraroVik.NoblesLauncher.Host
{
    public sealed class LauncherScene
    {
        private readonly GameObject _controllerObject = new GameObject("LauncherSceneController");
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        private readonly List<GameObject> _panels = new List<GameObject>();

        public LauncherScene()
        {
            LauncherSceneController controller = _controllerObject.AddComponent<LauncherSceneController>();

            foreach (FieldInfo field in typeof(LauncherSceneController).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.GetCustomAttribute<SerializeField>() == null)
                {
                    continue;
                }

                object value;

                if (field.FieldType == typeof(GameObject))
                {
                    // A panel: its Animator's "Fade" bool drives its CanvasGroup's alpha.
                    GameObject panel = new GameObject(field.Name);
                    panel.AddComponent<Animator>();
                    panel.AddComponent<CanvasGroup>();
                    _panels.Add(panel);
                    value = panel;
                }
                else if (typeof(Component).IsAssignableFrom(field.FieldType))
                {
                    GameObject gameObject = new GameObject(field.Name);
                    value = gameObject.AddComponent(field.FieldType);

                    if (field.Name == "transitionImage")
                    {
                        gameObject.AddComponent<Animator>(); // The screen fade before quitting.
                    }
                }
                else
                {
                    continue; // Values such as quitLauncherAfterStartingGame keep the script's default.
                }

                field.SetValue(controller, value);
                _fields[field.Name] = value;
            }

            Frame();
        }

        /// <summary>The name of the panel that is fully shown, or "none".</summary>
        public string ActivePanel
        {
            get
            {
                foreach (GameObject panel in _panels)
                {
                    if (panel.GetComponent<CanvasGroup>().alpha == 1f)
                    {
                        return panel.name;
                    }
                }

                return "none";
            }
        }

        public T Field<T>(string name)
        {
            object value;
            return _fields.TryGetValue(name, out value) && value is T match ? match : default(T);
        }

        /// <summary>The text of the named label or input field; null for other fields.</summary>
        public string Text(string name)
        {
            object value;
            _fields.TryGetValue(name, out value);
            return value is TMP_Text label ? label.text
                : value is TMP_InputField input ? input.text
                : null;
        }

        /// <summary>Awake, then Start, as Unity calls them when the scene loads.</summary>
        public void StartScene()
        {
            _controllerObject.SendMessage("Awake");
            _controllerObject.SendMessage("Start");
        }

        /// <summary>
        /// The end of each frame: the scene's fade animation, which is not written, is its end state
        /// here, so each panel's alpha follows its Animator's "Fade" bool.
        /// </summary>
        public void Frame()
        {
            foreach (GameObject panel in _panels)
            {
                panel.GetComponent<CanvasGroup>().alpha = panel.GetComponent<Animator>().GetBool("Fade") ? 1f : 0f;
            }
        }

        /// <summary>Runs one typed command and returns what to print.</summary>
        public string Execute(string command)
        {
            string[] words = command.Trim().Split(' ', 3);
            string name = words.Length > 1 ? words[1] : "";

            switch (words[0])
            {
                case "click":
                    return Click(name);

                case "type":
                    TMP_InputField input = Field<TMP_InputField>(name);

                    if (input == null)
                    {
                        return "No input field named '" + name + "'.";
                    }

                    input.text = words.Length > 2 ? words[2] : "";
                    return "Typed into " + name + ".";

                case "show":
                    return Show();

                case "quit":
                    Application.Quit();
                    return "Quitting.";

                default:
                    return "Commands: click <field>, type <field> <text>, show, quit";
            }
        }

        private string Click(string name)
        {
            Button button = Field<Button>(name);

            if (button == null)
            {
                return "No button named '" + name + "'.";
            }

            if (!button.interactable)
            {
                return name + " is not interactable.";
            }

            try
            {
                button.onClick.Invoke();
            }
            catch (Exception exception)
            {
                // Unity logs what a click handler throws and goes on.
                Debug.LogException(exception);
            }

            return "Clicked " + name + ".";
        }

        private string Show()
        {
            StringBuilder shown = new StringBuilder("Active panel: " + ActivePanel);

            foreach (string name in _fields.Keys)
            {
                string text = Text(name);

                if (text != null)
                {
                    shown.Append(Environment.NewLine + name + ": " + text);
                }
            }

            return shown.ToString();
        }
    }
}
