/*
 * Builds the updater's objects in code. One root object carries the updater's working components;
 * a second root, the canvas, carries the UI controller, the log view and six hidden windows. Both
 * roots start inactive while Build does its wiring. It links the windows to each other and fills
 * the empty public GameObject and UI fields of the controller, the log and four of the windows
 * through FillUIFields. It then hooks the input events and turns on the canvas, then the main
 * object. The returned Scene keeps the created components in its fields.
 */
using System;
using System.Reflection;
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.View;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElviLorUpdater
{
    public class Scene
    {
        public fg_updater updater;
        public fg_ui_updater ui;
        public fg_ui_log log;
        public fg_ui_settings settings;
        public fg_ui_tutorial tutorial;
        public fg_ui_credentials credentials;
        public fg_ui_simpleModal modal;
        public fg_ui_noaccess noAccess;
        public fg_ui_closeFGU closeFGU;

        public static Scene Build()
        {
            Scene scene = new Scene();

            // The roots are created inactive, so the components added below are not activated
            // until every reference in Build is set.
            GameObject main = Root("ElviLorUpdater");
            scene.updater = main.AddComponent<fg_updater>();
            main.AddComponent<fg_downloader>();
            main.AddComponent<fg_log>();
            main.AddComponent<PerfTimer>();
            main.AddComponent<TimedCallbackHelper>();
            main.AddComponent<fg_async_unzip>();
            main.AddComponent<WindowScaleManager>();

            GameObject canvas = Root("Canvas");
            scene.ui = canvas.AddComponent<fg_ui_updater>();
            scene.log = canvas.AddComponent<fg_ui_log>();
            TabNavigation tabNavigation = canvas.AddComponent<TabNavigation>();
            canvas.AddComponent<EventSystem>();
            scene.settings = Window<fg_ui_settings>(canvas, "Settings");
            scene.tutorial = Window<fg_ui_tutorial>(canvas, "Setup");
            scene.credentials = Window<fg_ui_credentials>(canvas, "Credentials");
            scene.modal = Window<fg_ui_simpleModal>(canvas, "Modal");
            scene.noAccess = Window<fg_ui_noaccess>(canvas, "NoAccess");
            scene.closeFGU = Window<fg_ui_closeFGU>(canvas, "CloseElviLor");

            // These references are set before FillUIFields runs, and it skips fields that already
            // hold a value. For example, ui.settingsWindow keeps the settings window instead of
            // getting an empty child.
            scene.ui.settingsWindow = scene.settings.gameObject;
            scene.ui.tutorialPopup = scene.tutorial;
            scene.ui.modalPopup = scene.modal;
            scene.ui.noAccessPopup = scene.noAccess;
            scene.ui.closeFGUPopup = scene.closeFGU;
            scene.settings.ui = scene.ui;
            scene.settings.credentials = scene.credentials;
            scene.settings.tabNavigation = tabNavigation;
            scene.tutorial.ui = scene.ui;
            scene.tutorial.tabNavigation = tabNavigation;
            // The tutorial gets four inactive child pages named Page 1 to Page 4; i = 0 gives
            // "Page 1".
            scene.tutorial.pages = new GameObject[4];
            for (int i = 0; i < scene.tutorial.pages.Length; i++)
            {
                scene.tutorial.pages[i] = Child(scene.tutorial, "Page " + (i + 1));
                scene.tutorial.pages[i].SetActive(false);
            }

            foreach (Component component in new Component[] { scene.ui, scene.log, scene.settings, scene.tutorial, scene.credentials, scene.modal })
            {
                FillUIFields(component);
            }

            // These fields must already hold components, which FillUIFields supplies when they
            // were empty. If this ran before it, AddListener would be called on null. The lambdas
            // drop the event's argument and call the window's own handler.
            scene.settings.input_pass.onEndEdit.AddListener(text => scene.settings.InputPassOnEndEdit());
            scene.settings.displaySizeSlider.onValueChanged.AddListener(value => scene.settings.UpdateSlider());
            scene.settings.toggle_AdvancedLogging.onValueChanged.AddListener(scene.settings.ToggleAdvanceLogging);
            scene.tutorial.input_pass.onEndEdit.AddListener(text => scene.tutorial.InputPassOnEndEdit());
            scene.credentials.input_username.onValueChanged.AddListener(text => scene.credentials.CheckLoginButton());
            scene.credentials.input_password.onValueChanged.AddListener(text => scene.credentials.CheckLoginButton());
            // FillUIFields leaves the objects it makes for UI components active, so this button is
            // hidden here.
            scene.ui.finalizeButton.gameObject.SetActive(false);

            // The canvas is turned on before the main object, so the UI components are activated
            // ahead of the updater's.
            canvas.SetActive(true);
            main.SetActive(true);
            return scene;
        }

        static GameObject Root(string name)
        {
            GameObject root = new GameObject(name);
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// The child keeps the default active state, so it is live whenever its parent is.
        /// </summary>
        static GameObject Child(Component parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>
        /// The window's object is switched off before its component is added, so it stays hidden,
        /// with its component inactive, when the canvas is turned on.
        /// </summary>
        static T Window<T>(GameObject canvas, string name) where T : Component
        {
            GameObject window = Child(canvas.transform, name);
            window.SetActive(false);
            return window.AddComponent<T>();
        }

        /// <summary>
        /// Goes over the component's public fields. Each null GameObject field gets an inactive
        /// child, and each null field whose type is a UnityEngine.UI or TMPro component gets an
        /// active child holding that component. Every new child is named after its field. Fields of
        /// any other type, such as arrays or the project's own classes, are left as they are.
        /// </summary>
        static void FillUIFields(Component component)
        {
            foreach (FieldInfo field in component.GetType().GetFields())
            {
                Type type = field.FieldType;
                if (field.GetValue(component) != null)
                {
                    continue;
                }
                if (type == typeof(GameObject))
                {
                    GameObject child = Child(component, field.Name);
                    child.SetActive(false);
                    field.SetValue(component, child);
                }
                else if (typeof(Component).IsAssignableFrom(type) && (type.Namespace == "UnityEngine.UI" || type.Namespace == "TMPro"))
                {
                    GameObject child = Child(component, field.Name);
                    // A Button also gets an Image on its own object, which Selectable.image finds,
                    // and a child named Text holding a Text component.
                    if (type == typeof(Button))
                    {
                        child.AddComponent<Image>();
                        Child(child.transform, "Text").AddComponent<Text>();
                    }
                    field.SetValue(component, child.AddComponent(type));
                }
            }
        }
    }
}
