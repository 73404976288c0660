using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using DraroVik.NoblesLauncher.Host;
using DraroVik.NoblesLauncher.Stubs;
using UnityEngine;
using Xunit;

// The engine's paths and main thread are static, as in Unity: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroVik.NoblesLauncher.Tests
{
    /// <summary>
    /// A temporary folder holding the engine's persistentDataPath and a web folder that the
    /// stand-in server serves on a free port of 127.0.0.1.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        private LauncherServer _server;

        public TestEnvironment()
        {
            Root = Path.Combine(Path.GetTempPath(), "nobles-tests-" + Guid.NewGuid().ToString("N"));
            Www = Directory.CreateDirectory(Path.Combine(Root, "www")).FullName;
            Application.persistentDataPath = Path.Combine(Root, "data");
        }

        public string Root { get; }

        public string Www { get; }

        public int Port { get; private set; }

        public static string RepoRoot([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(path));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void StartServer()
        {
            Port = FreePort();
            _server = new LauncherServer(Port, Www);
        }

        public string Url(string file)
        {
            return "http://127.0.0.1:" + Port + "/" + file;
        }

        /// <summary>
        /// Serves the shipped stubs/www and bundles the shipped bootstrap, both pointed at the
        /// given port instead of the default one.
        /// </summary>
        public void UseShippedSite(int port)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot(), "stubs", "www")))
            {
                string target = Path.Combine(Www, Path.GetFileName(file));

                if (file.EndsWith(".json"))
                {
                    File.WriteAllText(target, File.ReadAllText(file).Replace("127.0.0.1:8765", "127.0.0.1:" + port));
                }
                else
                {
                    File.Copy(file, target);
                }
            }

            string streamingAssets = Directory.CreateDirectory(Path.Combine(Root, "Assets", "StreamingAssets")).FullName;
            string bootstrap = File.ReadAllText(Path.Combine(RepoRoot(), "src", "StreamingAssets", "launcher_bootstrap.json"));
            File.WriteAllText(Path.Combine(streamingAssets, "launcher_bootstrap.json"), bootstrap.Replace("127.0.0.1:8765", "127.0.0.1:" + port));
            Application.dataPath = Path.Combine(Root, "Assets");
        }

        public void Dispose()
        {
            _server?.Dispose();

            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
                // A process the test started may still hold a file; the folder is temporary.
            }
        }
    }

    /// <summary>The launcher scene as the start program builds it, on this thread's engine loop.</summary>
    internal sealed class SceneRun : IDisposable
    {
        private readonly SynchronizationContext _previous = SynchronizationContext.Current;

        public SceneRun()
        {
            EngineLoop.Install();
            Scene = new LauncherScene();
            Scene.StartScene();
        }

        public LauncherScene Scene { get; }

        /// <summary>Runs frames until the panel is shown and its first button selected, as after a fade.</summary>
        public void RunUntilShown(string panel)
        {
            RunUntil(() => Scene.ActivePanel == panel &&
                           Scene.Field<UnityEngine.EventSystems.EventSystem>("eventSystem").currentSelectedGameObject != null);
        }

        public void RunUntil(Func<bool> done)
        {
            Assert.True(EngineLoop.RunUntil(done, Scene.Frame, TimeSpan.FromSeconds(20)), "The scene did not get there in time.");
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(_previous);
        }
    }
}
