/*
 * Drives the whole app through TestPhone's text commands ("tap", "type", "tapmap", "screen") and
 * checks both the screen text and the files under the phone and server data folders. The later
 * tests call dmApi directly, either against the server TestPhone.Launch starts or against small
 * HttpListener servers built by answering that give set replies. dmApi.m_domain is a static field
 * that these tests point at whichever server they want, and Launch gives each test fresh data.
 * Layer 3 of map 1 ("Sample Town") holds the pole the sync tests edit.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NorvoRo;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>
    /// The server jobs through the Offline Maps list (download, sync, delete, login, ping), then
    /// the upload and layer download rules they rest on, with dmApi driven directly.
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// Builds a path under this test's phone data folder.
        /// </summary>
        static string phone(params string[] parts)
        {
            return Path.Combine(TestPhone.PhoneData, Path.Combine(parts));
        }

        /// <summary>
        /// Reads a layer's features.json from a "layers" folder on either the phone or the server.
        /// </summary>
        static JToken features(string dir, int lid)
        {
            return JToken.Parse(File.ReadAllText(Path.Combine(dir, lid.ToString(), "features.json")));
        }

        /// <summary>
        /// Runs before the app starts, so it opens directly on map 1 with that map's files already
        /// on the phone.
        /// </summary>
        static void openSampleTown()
        {
            TestPhone.Account(1);
            TestPhone.PlaceMap(1);
        }

        static void showMapList()
        {
            TestPhone.Do("tap btnMenu.png");
            TestPhone.Do("tap \"Offline Maps\"");
        }

        [Fact]
        public void DownloadNewMap()
        {
            // Account 0 opens no map.
            TestPhone.Launch(() => TestPhone.Account(0));
            TestPhone.Do("tap \"Download New Map\"");
            string s = TestPhone.Do("screen");
            Assert.Contains("My Online Maps", s);
            Assert.Contains(" Lake Cabin", s);
            Assert.Contains(" Sample Town", s);

            TestPhone.Do("tap \" Sample Town\"");
            s = TestPhone.Do("screen");
            Assert.Contains("Offline Maps", s);
            Assert.Contains(" Sample Town", s);
            Assert.DoesNotContain("(none)", s);
            // The download writes the map file, copies layers 3, 4 and 5 exactly as the server
            // holds them, and fetches the zoom-17 hybrid tile under the map's point.
            Assert.True(File.Exists(phone("Maps", "1.json")));
            foreach (int lid in new[] { 3, 4, 5 })
                Assert.True(JToken.DeepEquals(features(Path.Combine(TestPhone.ServerData, "layers"), lid), features(phone("Layers"), lid)));
            Geom.WToZtp(Geom.LLToW(new LatLon(45.42, -75.70)), 17, out int tx, out int ty, out SPoint px);
            Assert.True(File.Exists(phone("OSM", "Hy_17_" + tx + "_" + ty + ".jpg")));

            // Already downloaded: greyed and the tap is ignored.
            TestPhone.Do("tap \"Download New Map\"");
            // The tap's reply and the following screen are joined so that "Downloading" is caught
            // on either.
            s = TestPhone.Do("tap \" Sample Town\"") + TestPhone.Do("screen");
            Assert.Contains("My Online Maps", s);
            Assert.DoesNotContain("Downloading", s);
        }

        [Fact]
        public void SyncUploadsEditsAndDownloadsTheMapAgain()
        {
            TestPhone.Launch(openSampleTown);
            TestPhone.Do("tapmap 45.4195 -75.6990");     // pole P-102, Height 30
            TestPhone.Do("type Height 42");
            TestPhone.Do("tap btnApply.png");
            // The edit is kept in the layer's edits.json until a sync uploads it.
            string edits = phone("Layers", "3", "edits.json");
            Assert.True(File.Exists(edits));
            showMapList();
            // Pending edits switch the list's icon to btnSyncUp.png.
            Assert.Contains("[btnSyncUp.png]", TestPhone.Do("screen"));

            TestPhone.Do("tap btnSyncUp.png");
            string s = TestPhone.Do("screen");
            Assert.Contains("1 of 1 layers updated", s);
            Assert.Contains("Download Complete", s);
            Assert.Contains("[btnSync.png]", s);
            // On the server, the second feature's third value is Height.
            Assert.Equal("42", (string)features(Path.Combine(TestPhone.ServerData, "layers"), 3)[1]["values"][2]);
            Assert.False(File.Exists(edits));

            // Back on the map as the sync left it: the feature shows the server's value and the
            // reopened map holds no stale edits, so a new edit is the only one stored.
            TestPhone.Do("tap btnBack.png");
            // The two backs return from the map list to the map.
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tapmap 45.4195 -75.6990");
            s = TestPhone.Do("screen");
            Assert.Contains("\nHeight\n42\n", s);
            TestPhone.Do("type Height 43");
            TestPhone.Do("tap btnApply.png");
            // Exactly one Height edit, holding 43, shows that the uploaded 42 was not carried
            // over.
            JToken height = Assert.Single(JArray.Parse(File.ReadAllText(edits))[0]["edits"], e => (string)e["fieldName"] == "Height");
            Assert.Equal("43", (string)height["value"]);
        }

        [Fact]
        public void DeleteMapAsksFirst()
        {
            TestPhone.Launch(openSampleTown);
            showMapList();
            TestPhone.Do("tap btnSettings2.png");
            // A "no" answer is queued for the next dialog, so the first delete is refused and the
            // map file stays.
            TestPhone.Do("answer no");
            Assert.Contains("ALERT Confirm Delete", TestPhone.Do("tap \"Delete Map #1\""));
            Assert.True(File.Exists(phone("Maps", "1.json")));

            // With no answer queued this time, the delete goes ahead.
            TestPhone.Do("tap \"Delete Map #1\"");
            Assert.False(File.Exists(phone("Maps", "1.json")));
            foreach (string lid in new[] { "3", "4", "5" })
                Assert.False(Directory.Exists(phone("Layers", lid)));
            // Layer 6 belongs to the other map, so deleting map 1 must leave it.
            Assert.True(Directory.Exists(phone("Layers", "6")));     // Lake Cabin's layer stays
            string s = TestPhone.Do("screen");
            Assert.Contains("(none)", s);
            Assert.DoesNotContain("Sample Town", s);
        }

        [Fact]
        public void FailedLoginShowsTheError()
        {
            TestPhone.Launch(() => TestPhone.Account(0, "wrong"));
            TestPhone.Do("tap \"Download New Map\"");
            string s = TestPhone.Do("screen");
            Assert.Contains("Invalid user name or password", s);
            Assert.DoesNotContain("My Online Maps", s);

            // freePort returns a port that was just freed, so connecting to it is refused.
            dmApi.m_domain = "http://127.0.0.1:" + freePort();     // nothing listens there
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tap \"Download New Map\"");
            Assert.Contains("Error connecting to server:", TestPhone.Do("screen"));

            // Logged in, but the map list is refused.
            HttpListener refused = answering(u => u.Contains("a=login") ? (200, loggedIn) : (200, "{\"err\":\"Account locked\"}"), out dmApi.m_domain);
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tap \"Download New Map\"");
            Assert.Contains("Account locked", TestPhone.Do("screen"));
            refused.Stop();
        }

        [Fact]
        public void StartPingsTheServer()
        {
            TestPhone.Launch(openSampleTown);
            // Starting the app logs a ping with the map id, device id and user that Account wrote
            // to device.cfg.
            Assert.Contains("mid=1 did=3 u=demo", File.ReadAllText(Path.Combine(TestPhone.ServerData, "pings.log")));
        }

        static int freePort()
        {
            // Port 0 lets the system choose a free port. Stopping releases it for the caller to
            // use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A server that answers every request with reply(url): status and body.
        /// </summary>
        static HttpListener answering(Func<string, (int, string)> reply, out string url)
        {
            url = "http://127.0.0.1:" + freePort();
            var l = new HttpListener();
            l.Prefixes.Add(url + "/");
            l.Start();
            // Serves requests one at a time in the background until the listener is stopped.
            Task.Run(async () =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx = await l.GetContextAsync();
                    (int status, string body) = reply(ctx.Request.RawUrl);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
            });
            return l;
        }

        /// <summary>
        /// A login reply that dmApi.Open accepts.
        /// </summary>
        const string loggedIn = "{\"success\":\"Logged in\",\"uid\":7}";

        [Fact]
        public async Task UploadKeepsRefusedWorkAndDropsPicturesFailedThrice()
        {
            TestPhone.Launch(openSampleTown);
            string dir = phone("Layers", "3");
            File.WriteAllText(Path.Combine(dir, "edits.json"), "[{\"fid\":2,\"edits\":[{\"fieldName\":\"Height\",\"value\":\"44\"}]}]");
            string a = phone("a.jpg"), b = phone("b.jpg");
            File.WriteAllText(a, "pic a");
            File.WriteAllText(b, "pic b");
            // Picture a has not failed yet. Picture b has already failed three times.
            File.WriteAllText(Path.Combine(dir, "picque.json"), new JArray(new JObject { ["path"] = a, ["failCount"] = 0 }, new JObject { ["path"] = b, ["failCount"] = 3 }).ToString());

            // The server is busy for pictures and refuses the layer.
            HttpListener busy = answering(u => u.Contains("a=login") ? (200, loggedIn) : u.Contains("uploadimgdata") ?
                (500, "{\"err\":\"Server busy\"}") : (200, "{\"err\":\"Layer is locked\"}"), out dmApi.m_domain);
            var dm = new dmApi();
            var status = new Label();
            Assert.True(await dm.Open("demo", "demo1234"));
            await dm.UploadLayers(1, status, 3);
            busy.Stop();
            // A refused layer counts as not updated, and its edits.json stays for the next sync.
            Assert.Equal("0 of 1 layers updated", status.Text);
            Assert.True(File.Exists(Path.Combine(dir, "edits.json")));
            JArray que = JArray.Parse(File.ReadAllText(Path.Combine(dir, "picque.json")));
            Assert.Single(que);
            Assert.Equal(a, (string)que[0]["path"]);
            Assert.Equal(1, (int)que[0]["failCount"]);

            // Next sync, the server takes both.
            dmApi.m_domain = TestPhone.Url;
            dm = new dmApi();
            Assert.True(await dm.Open("demo", "demo1234"));
            await dm.UploadLayers(1, status, 3);
            Assert.Equal("1 of 1 layers updated", status.Text);
            Assert.False(File.Exists(Path.Combine(dir, "edits.json")));
            Assert.False(File.Exists(Path.Combine(dir, "picque.json")));
            // Once uploaded, the picture file is removed from the phone and the emptied queue file
            // is deleted.
            Assert.False(File.Exists(a));
            Assert.Equal("pic a", File.ReadAllText(Path.Combine(TestPhone.ServerData, "docs", "3", "a.jpg")));
            Assert.False(File.Exists(Path.Combine(TestPhone.ServerData, "docs", "3", "b.jpg")));
            Assert.Equal("44", (string)features(Path.Combine(TestPhone.ServerData, "layers"), 3)[1]["values"][2]);
        }

        [Fact]
        public async Task OsmTilesAreAskedForWithDotsInACommaCulture()
        {
            // No account is written.
            TestPhone.Launch();
            dmApi.m_domain = TestPhone.Url;
            var dm = new dmApi();
            Assert.True(await dm.Open("demo", "demo1234"));
            string tile = phone("t.ovt");
            CultureInfo was = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // The sizes and positions are floats. Under a comma culture, the tile must still
                // be fetched, which shows the request formats numbers with dots.
                await dm.DownloadOsmTiles(new ArrayList { new MissingTile { size = 0.3f, lon = -75.9f, lat = 45.3f, localPath = tile } }, new Label());
            }
            finally
            {
                CultureInfo.CurrentCulture = was;
            }
            Assert.True(File.Exists(tile));
        }

        [Fact]
        public async Task DownloadLayerWithoutZipKeepsTheLayer()
        {
            TestPhone.Launch(openSampleTown);
            // The lambda captures zip, so reassigning it below changes what the server replies.
            string zip = "{}";
            HttpListener server = answering(u => u.Contains("a=login") ? (200, loggedIn) : u.Contains("getlayer") ? (200, zip) : (404, ""), out dmApi.m_domain);
            var dm = new dmApi();
            Assert.True(await dm.Open("demo", "demo1234"));
            JToken before = features(phone("Layers"), 3);
            // A reply that names no zip file is a success, and the layer is left as it was.
            Assert.True(await dm.DownloadLayer(3, 1));

            zip = "{\"zipfile\":\"zips/3.zip\"}";     // named but not there
            // The server answers 404 for the named zip, so the download fails. The layer's
            // features must stay unchanged and no partial download.zip may be left behind.
            Assert.False(await dm.DownloadLayer(3, 1));
            server.Stop();
            Assert.True(JToken.DeepEquals(before, features(phone("Layers"), 3)));
            Assert.False(File.Exists(phone("Layers", "3", "download.zip")));
        }
    }
}
