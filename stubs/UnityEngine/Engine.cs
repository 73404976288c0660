// Stand-in for the Unity engine: application paths, logging, device info, maths, graphics values
// and the inspector attributes.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Unity's persistentDataPath and dataPath are read-only; here they have setters and start
    /// empty.
    /// </summary>
    public static class Application
    {
        /// <summary>Set by the start program, as the Unity player sets it for each product.</summary>
        public static string persistentDataPath { get; set; } = "";

        /// <summary>Set by the start program; the editor's is the project's Assets folder.</summary>
        public static string dataPath { get; set; } = "";

        public static string streamingAssetsPath
        {
            get
            {
                return Path.Combine(dataPath, "StreamingAssets");
            }
        }

        internal static bool quitRequested;

        /// <summary>
        /// Only sets a flag that the frame loop checks; Unity's player shuts down instead.
        /// </summary>
        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Gives the machine's name here; Unity gives a device-unique identifier string instead.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                return Environment.MachineName;
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public sealed class Texture2D
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }
    }

    public sealed class Sprite
    {
        private Sprite(Texture2D texture)
        {
            this.texture = texture;
        }

        public Texture2D texture { get; }

        /// <summary>Nothing is drawn here, so the rect and pivot are not kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite(texture);
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
            this.header = header;
        }

        public string header { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height)
        {
            this.height = height;
        }

        public float height { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }

        public string tooltip { get; }
    }
}
