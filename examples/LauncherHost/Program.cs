// The start program: does the Unity host's part for the launcher scene, and no more. It sets the
// engine's paths, builds the scene, calls Awake and Start, runs the frame loop and delivers typed
// commands: click <field>, type <field> <text>, show, quit. The end of input quits too.
// Usage: LauncherHost <persistentDataPath>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: LauncherHost <persistentDataPath>");
                return 2;
            }

            // As in the editor, dataPath is the scripts' folder, so StreamingAssets is src/StreamingAssets.
            Application.dataPath = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "src"));
            Application.persistentDataPath = Path.GetFullPath(args[0]);

            EngineLoop.Install();
            LauncherScene scene = new LauncherScene();
            scene.StartScene();

            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            Thread reader = new Thread(() =>
            {
                string line;

                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    commands.Enqueue(line);
                }

                commands.Enqueue("quit"); // Typed, or the end of input.
            });
            reader.IsBackground = true;
            reader.Start();

            EngineLoop.RunUntil(
                () => false,
                () =>
                {
                    scene.Frame();

                    string command;

                    while (commands.TryDequeue(out command))
                    {
                        Console.WriteLine(scene.Execute(command));
                    }
                },
                Timeout.InfiniteTimeSpan);

            return 0;
        }

        private static string SourceFolder([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path);
        }
    }
}
