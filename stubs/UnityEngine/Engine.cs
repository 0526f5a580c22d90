// Stand-in for the Unity engine, which is not rebuilt here: the player log, application and
// screen settings, input held by the host, the clipboard, JsonUtility (handing on to
// Newtonsoft.Json, public fields only) and the few value types the scripts use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; }

        public static string version
        {
            // Always 1.0 here, whereas Unity returns the version set in the project's player
            // settings.
            get { return "1.0"; }
        }

        public static string persistentDataPath
        {
            // Always built under the user profile's AppData/LocalLow folder on every system,
            // whereas Unity picks the folder per platform.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "BraveLio", "FGUpdaterEngine"); }
        }

        public static void Quit()
        {
            // Only sets Player.QuitRequested, where Unity shuts the player down.
            Player.QuitRequested = true;
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at 0 and change only through SetResolution, while Unity reports
        /// the real screen size.
        /// </summary>
        public static int width { get; private set; }
        public static int height { get; private set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode
    {
        Return = 13
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return Player.HeldKeys.Contains(key);
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept in memory only; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f); }
        }

        public static Color red
        {
            get { return new Color(1f, 0f, 0f); }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    public class Sprite : Object
    {
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Does nothing here; in Unity it forces every canvas to update its content at once.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsResolver() };

        public static T FromJson<T>(string json)
        {
            T result = JsonConvert.DeserializeObject<T>(json, settings);
            if (result == null)
            {
                throw new ArgumentException("JSON parse error: The document is empty.");
            }
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        private class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        private void OnEnable()
        {
            current = this;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
        Persistent
    }

    public struct NativeArray<T> where T : struct
    {
        private readonly T[] array;

        public NativeArray(T[] array, Allocator allocator)
        {
            this.array = (T[])array.Clone();
        }

        public int Length
        {
            get { return array.Length; }
        }

        public void CopyTo(T[] destination)
        {
            Array.Copy(array, destination, array.Length);
        }
    }
}
