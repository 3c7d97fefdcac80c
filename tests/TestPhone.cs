using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NorvoRo.Phone;
using NorvoRo.ServerStub;
using Plugin.Connectivity;

namespace NorvoRo.Tests
{
    /// <summary>
    /// Starts the app on the phone stand-in with a data folder of its own, and the server stand-in
    /// on a fresh copy of its sample data.
    /// </summary>
    public static class TestPhone
    {
        static StubServer s_server;
        public static string ServerData;    // the server's data folder of this test
        public static string PhoneData;     // the phone's data folder (LocalApplicationData) of this test
        public static string Url;

        public static string Root()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "server", "data")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>
        /// New phone and server data, settings from env ("NAME=value" pairs) for this test; the
        /// prepare action runs before the app starts.
        /// </summary>
        public static string Launch(Action prepare = null, params string[] env)
        {
            if (s_server != null)
            {
                s_server.Stop();
            }
            string tmp = Path.Combine(Path.GetTempPath(), "norvoro-" + Guid.NewGuid().ToString("N"));
            ServerData = Path.Combine(tmp, "server");
            PhoneData = Path.Combine(tmp, "phone");
            copyDir(Path.Combine(Root(), "stubs", "server", "data"), ServerData);
            Directory.CreateDirectory(PhoneData);
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            s_server = new StubServer();
            s_server.Start(port, ServerData);
            Url = "http://127.0.0.1:" + port;

            foreach (string name in new[] { "NORVORO_GPS_FIXES", "NORVORO_BT_GPS", "NORVORO_RD", "NORVORO_GALLERY", "NORVORO_PLATFORM" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", PhoneData);
            Environment.SetEnvironmentVariable("NORVORO_SERVER", Url);
            Environment.SetEnvironmentVariable("NORVORO_TILES", Url);
            Environment.SetEnvironmentVariable("NORVORO_SCREEN_PNG", Path.Combine(tmp, "screen.png"));
            foreach (string e in env)
            {
                int eq = e.IndexOf('=');
                Environment.SetEnvironmentVariable(e.Substring(0, eq), e.Substring(eq + 1));
            }
            CrossConnectivity.Offline = false;
            if (prepare != null)
            {
                prepare();
            }
            PhoneHost.Start();
            return PhoneHost.Launch();
        }

        public static string Do(string command)
        {
            return PhoneHost.Do(command);
        }

        /// <summary>
        /// Waits until done holds or ten seconds pass, so device lines and replies that a slow
        /// machine delivers late still count; returns done's last answer.
        /// </summary>
        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++)
            {
                Do("wait 0.2");
            }
            return done();
        }

        /// <summary>
        /// Writes device.cfg with the sample account and the given open map.
        /// </summary>
        public static void Account(int mid, string pwd = "demo1234")
        {
            File.WriteAllText(Path.Combine(PhoneData, "device.cfg"), "{\"mid\":" + mid + ",\"user\":\"demo\",\"pwd\":\"" + pwd + "\",\"did\":3}");
        }

        /// <summary>
        /// Puts the server's map file and layer features on the phone, as a download would.
        /// </summary>
        public static void PlaceMap(int mid)
        {
            Directory.CreateDirectory(Path.Combine(PhoneData, "Maps"));
            File.Copy(Path.Combine(ServerData, "maps", mid + ".json"), Path.Combine(PhoneData, "Maps", mid + ".json"));
            foreach (string dir in Directory.GetDirectories(Path.Combine(ServerData, "layers")))
            {
                copyDir(dir, Path.Combine(PhoneData, "Layers", Path.GetFileName(dir)));
            }
        }

        static void copyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            }
            foreach (string d in Directory.GetDirectories(from))
            {
                copyDir(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }
    }
}
