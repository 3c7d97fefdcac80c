// Stand-in for the product's server and for the raster tile service: a small HTTP server on
// 127.0.0.1 that does their work over a data folder (users, maps, layers, .ovt tiles, documents).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace NorvoRo.ServerStub
{
    public class User { public string user; public string password; public int uid; public int[] maps; }

    public class Feature { public int fid; public JToken geom; public List<string> values; }

    public class EditRecord { public int fid; public JToken geom; public List<FieldEdit> edits; }

    public class FieldEdit { public string fieldName; public string value; }

    class Reply { public int status = 200; public byte[] body; public string type = "application/json"; public string cookie; }

    public class StubServer
    {
        HttpListener m_listener;
        string m_dir;
        Dictionary<string, int> m_sessions = new Dictionary<string, int>();
        object m_lock = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Server PORT DATADIR");
                return;
            }
            var server = new StubServer();
            server.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Server stand-in listening on http://127.0.0.1:" + args[0] + "/ over " + server.m_dir);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port, string dataDir)
        {
            m_dir = Path.GetFullPath(dataDir);
            m_listener = new HttpListener();
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            m_listener.Close();
        }

        async Task Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await m_listener.GetContextAsync(); }
                catch (Exception) { return; }
                Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            Reply r;
            try { r = Route(ctx.Request); }
            catch (Exception x) { r = Json(new { err = "Server error: " + x.Message }); r.status = 500; }
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = r.status;
                resp.ContentType = r.type;
                if (r.cookie != null) { resp.AppendHeader("Set-Cookie", "sid=" + r.cookie + "; Path=/"); }
                resp.ContentLength64 = r.body.Length;
                resp.OutputStream.Write(r.body, 0, r.body.Length);
                resp.Close();
            }
            catch (Exception) { }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " -> " + r.status + " " + r.body.Length + "b");
        }

        static Reply Json(object o)
        {
            return new Reply { body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)) };
        }

        static Reply NotFound(string what)
        {
            Reply r = Json(new { err = what + " not found" });
            r.status = 404;
            return r;
        }

        // Splits "a=1&b=x%20y" without turning '+' into a space (the app's cleanForUrl leaves '+' as is).
        static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string kv in s.Split('&'))
            {
                int i = kv.IndexOf('=');
                if (i > 0) { d[kv.Substring(0, i)] = Uri.UnescapeDataString(kv.Substring(i + 1)); }
            }
            return d;
        }

        Reply Route(HttpListenerRequest req)
        {
            string raw = req.RawUrl;
            int qi = raw.IndexOf('?');
            string path = Uri.UnescapeDataString(qi < 0 ? raw : raw.Substring(0, qi)).ToLowerInvariant();
            var q = ParseForm(qi < 0 ? "" : raw.Substring(qi + 1));
            string a = q.GetValueOrDefault("a", "").ToLowerInvariant();
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();

            if (path.StartsWith("/maps/")) { return Tile(path); }
            if (path == "/account.ashx" && a == "login") { return Login(Encoding.UTF8.GetString(body)); }
            if (path == "/offlinesync.ashx" && a == "ping") { return Ping(q); }
            // Documents are opened by address (thumbnails, the phone's browser), without the session.
            if (path == "/docs.ashx") { return Doc(QInt(q, "l"), Path.GetFileName(q.GetValueOrDefault("n", ""))); }

            int uid = -1;
            Cookie c = req.Cookies["sid"];
            lock (m_lock)
            {
                if (c == null || !m_sessions.TryGetValue(c.Value, out uid)) { return Json(new { err = "Not logged in" }); }
                if (path == "/account.ashx" && a == "getusermaps") { return UserMaps(uid); }
                if (path == "/offlinesync.ashx" && a == "getmap") { return GetMap(uid, QInt(q, "mid")); }
                if (path == "/offlinesync.ashx" && a == "getlayer") { return GetLayer(uid, QInt(q, "lid")); }
                if (path == "/offlinesync.ashx" && a == "updatelayer") { return UpdateLayer(uid, QInt(q, "lid"), body); }
                if (path == "/offlinesync.ashx" && a == "getosmtile") { return OsmTile(q); }
                if (path == "/vtlayer.ashx" && a == "uploadimgdata") { return Upload(uid, QInt(q, "l"), Path.GetFileName(q.GetValueOrDefault("name", "")), body); }
                if (path.StartsWith("/zips/"))
                {
                    string zip = Path.Combine(m_dir, "zips", Path.GetFileName(path));
                    if (!File.Exists(zip)) { return NotFound("Zip"); }
                    return new Reply { body = File.ReadAllBytes(zip), type = "application/zip" };
                }
            }
            return NotFound("Page");
        }

        static int QInt(Dictionary<string, string> q, string key)
        {
            int.TryParse(q.GetValueOrDefault(key, ""), out int v);
            return v;
        }

        List<User> Users()
        {
            return JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(Path.Combine(m_dir, "users.json")));
        }

        Reply Login(string form)
        {
            var f = ParseForm(form);
            string user = f.GetValueOrDefault("u", "");
            // The app shifts each password character up by one; shift it back.
            var pwd = new StringBuilder();
            foreach (char ch in f.GetValueOrDefault("p", "")) { pwd.Append((char)(ch - 1)); }
            string sid = Guid.NewGuid().ToString("N");
            User u;
            lock (m_lock)
            {
                u = Users().Find(x => x.user == user && x.password == pwd.ToString());
                if (u == null) { return Json(new { err = "Invalid user name or password" }); }
                m_sessions[sid] = u.uid;
            }
            Reply r = Json(new { success = "Logged in", uid = u.uid });
            r.cookie = sid;
            return r;
        }

        Reply Ping(Dictionary<string, string> q)
        {
            var line = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (string k in new[] { "mid", "did", "u", "g", "b", "v" }) { line.Append(" " + k + "=" + q.GetValueOrDefault(k, "")); }
            lock (m_lock) { File.AppendAllText(Path.Combine(m_dir, "pings.log"), line + "\n"); }
            return Json(new { success = "pong" });
        }

        // The map file of one of the user's maps, or null.
        JObject UserMap(int uid, int mid)
        {
            User u = Users().Find(x => x.uid == uid);
            string file = Path.Combine(m_dir, "maps", mid + ".json");
            if (u == null || u.maps == null || Array.IndexOf(u.maps, mid) < 0 || !File.Exists(file)) { return null; }
            return JObject.Parse(File.ReadAllText(file));
        }

        // The layer definition of one of the user's layers, or null.
        JObject UserLayer(int uid, int lid)
        {
            User u = Users().Find(x => x.uid == uid);
            if (u == null || u.maps == null) { return null; }
            foreach (int mid in u.maps)
            {
                JObject m = UserMap(uid, mid);
                if (m == null) { continue; }
                foreach (JObject l in m["layers"])
                {
                    if ((int)l["lid"] == lid) { return l; }
                }
            }
            return null;
        }

        Reply UserMaps(int uid)
        {
            var maps = new JArray();
            foreach (int mid in Users().Find(x => x.uid == uid)?.maps ?? new int[0])
            {
                JObject m = UserMap(uid, mid);
                if (m != null) { maps.Add(m["map"]); }
            }
            return Json(new { maps = maps });
        }

        Reply GetMap(int uid, int mid)
        {
            JObject m = UserMap(uid, mid);
            if (m == null) { return NotFound("Map " + mid); }
            return Json(m);
        }

        string FeaturesPath(int lid)
        {
            return Path.Combine(m_dir, "layers", lid.ToString(), "features.json");
        }

        List<Feature> LoadFeatures(int lid)
        {
            string p = FeaturesPath(lid);
            if (!File.Exists(p)) { return new List<Feature>(); }
            return JsonConvert.DeserializeObject<List<Feature>>(File.ReadAllText(p)) ?? new List<Feature>();
        }

        Reply GetLayer(int uid, int lid)
        {
            if (UserLayer(uid, lid) == null) { return Json(new { err = "No such layer" }); }
            string rel = "zips/" + lid + ".zip";
            string zip = Path.Combine(m_dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            File.Delete(zip);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("features.json").Open()))
                {
                    w.Write(JsonConvert.SerializeObject(LoadFeatures(lid), Formatting.Indented));
                }
            }
            return Json(new { zipfile = rel });
        }

        Reply UpdateLayer(int uid, int lid, byte[] body)
        {
            JObject layer = UserLayer(uid, lid);
            if (layer == null) { return Json(new { err = "No such layer" }); }
            List<EditRecord> recs;
            try
            {
                recs = JsonConvert.DeserializeObject<List<EditRecord>>(Encoding.UTF8.GetString(body));
            }
            catch (Exception x)
            {
                return Json(new { err = "Bad edit file: " + x.Message });
            }
            if (recs == null) { return Json(new { err = "Empty edit file" }); }

            List<Feature> feats = LoadFeatures(lid);
            int added = 0, changed = 0;
            foreach (EditRecord rec in recs)
            {
                Feature f;
                if (rec.fid < 0)
                {
                    int max = 0;
                    foreach (Feature e in feats) { max = Math.Max(max, e.fid); }
                    f = new Feature { fid = max + 1, values = new List<string>() };
                    foreach (JToken x in layer["fields"]) { f.values.Add(""); }
                    feats.Add(f);
                    added++;
                }
                else
                {
                    f = feats.Find(e => e.fid == rec.fid);
                    if (f == null) { Console.WriteLine("  feature " + rec.fid + " of layer " + lid + " not found, edits skipped"); continue; }
                    changed++;
                }
                if (rec.geom != null && rec.geom.Type != JTokenType.Null) { f.geom = rec.geom; }
                if (f.values == null) { f.values = new List<string>(); }
                foreach (FieldEdit ed in rec.edits ?? new List<FieldEdit>()) { ApplyEdit(layer, lid, f, ed); }
            }
            File.WriteAllText(FeaturesPath(lid), JsonConvert.SerializeObject(feats, Formatting.Indented));
            return Json(new { success = "Layer " + lid + ": " + added + " added, " + changed + " changed" });
        }

        static void ApplyEdit(JObject layer, int lid, Feature f, FieldEdit ed)
        {
            JObject fld = null;
            foreach (JObject x in layer["fields"])
            {
                if (string.Compare((string)x["name"], ed.fieldName, true) == 0) { fld = x; break; }
            }
            if (fld == null) { Console.WriteLine("  no field '" + ed.fieldName + "' in layer " + lid); return; }
            int idx = (int)fld["physicalOrder"];
            while (f.values.Count <= idx) { f.values.Add(""); }
            string type = (string)fld["type"];
            string val = ed.value ?? "";
            string old = f.values[idx] ?? "";
            if (type == "LOG" && val.StartsWith("{+}"))
            {
                val = val.Substring(3);
                f.values[idx] = old.Length == 0 ? val : old + "\r\n\r\n" + val;
            }
            else if (type == "ATTACH" && val.StartsWith("{+}"))
            {
                var docs = old.Length == 0 ? new List<string[]>() : JsonConvert.DeserializeObject<List<string[]>>(old);
                string url = "docs.ashx?l=" + lid + "&n=" + Path.GetFileName(val.Substring(3));
                if (!docs.Exists(d => d.Length > 0 && d[0] == url)) { docs.Add(new[] { url }); }
                f.values[idx] = JsonConvert.SerializeObject(docs);
            }
            else
            {
                f.values[idx] = val;
            }
        }

        Reply Upload(int uid, int lid, string name, byte[] body)
        {
            if (UserLayer(uid, lid) == null) { return Json(new { err = "No such layer" }); }
            if (name.Length == 0 || body.Length == 0) { return Json(new { err = "No document" }); }
            string dir = Path.Combine(m_dir, "docs", lid.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), body);
            return Json(new { success = "Stored " + name });
        }

        Reply Doc(int lid, string name)
        {
            string file = Path.Combine(m_dir, "docs", lid.ToString(), name);
            string thumbOf = name.EndsWith(".thumb.jpg") ? file.Substring(0, file.Length - 10) : null;
            if (name.Length > 0 && File.Exists(file))
            {
                string ext = Path.GetExtension(name).ToLowerInvariant();
                return new Reply { body = File.ReadAllBytes(file), type = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "application/octet-stream" };
            }
            if (thumbOf == null || !File.Exists(thumbOf)) { return NotFound("Document"); }
            using (SKBitmap bmp = SKBitmap.Decode(thumbOf))
            {
                if (bmp == null) { return NotFound("Image"); }
                int w = 120;
                int h = Math.Max(1, bmp.Height * w / bmp.Width);
                using (SKBitmap small = bmp.Resize(new SKImageInfo(w, h), SKFilterQuality.Medium))
                using (SKImage img = SKImage.FromBitmap(small))
                {
                    return new Reply { body = img.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray(), type = "image/jpeg" };
                }
            }
        }

        // Same naming as the app's OSM.getTilePath, e.g. t03_1041_1353.ovt.
        Reply OsmTile(Dictionary<string, string> q)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            double size = double.Parse(q.GetValueOrDefault("size", "0"), inv);
            double lon = double.Parse(q.GetValueOrDefault("lon", "0"), inv);
            double lat = double.Parse(q.GetValueOrDefault("lat", "0"), inv);
            string name = "t" + ((int)(size * 10.0 + 0.5)).ToString("00") + "_" + ((int)((lon + 180.0) * 10.0 + 0.5)).ToString("0000") +
                "_" + ((int)((lat + 90.0) * 10.0 + 0.5)).ToString("0000") + ".ovt";
            string file = Path.Combine(m_dir, "osm", name);
            if (!File.Exists(file)) { return NotFound("Tile " + name); }
            return new Reply { body = File.ReadAllBytes(file), type = "application/octet-stream" };
        }

        // Tile service: /maps/{hybrid|basic}/256/{z}/{x}/{y}.{jpg|png} drawn for that z/x/y.
        static Reply Tile(string path)
        {
            string[] p = path.Split('/');
            if (p.Length != 7 || (p[2] != "hybrid" && p[2] != "basic") || p[3] != "256") { return NotFound("Tile style"); }
            string ext = Path.GetExtension(p[6]);
            if ((ext != ".png" && ext != ".jpg") || !int.TryParse(p[4], out int z) || !int.TryParse(p[5], out int x) ||
                !int.TryParse(Path.GetFileNameWithoutExtension(p[6]), out int y) || z < 0 || z > 22 || x < 0 || y < 0 || x >= (1 << z) || y >= (1 << z))
            {
                return NotFound("Tile");
            }
            using (var bmp = new SKBitmap(256, 256))
            using (var c = new SKCanvas(bmp))
            {
                // The drawing is seeded from z, x and y, so a repeated request for one address
                // gives the same image, but it is a made-up pattern labelled with that address,
                // not imagery of the area as a real raster tile service returns.
                var rnd = new Random(z * 1000003 + x * 7919 + y);
                SKColor bg = SKColor.FromHsl((z * 47 + x * 13 + y * 29) % 360, p[2] == "hybrid" ? 25 : 45, p[2] == "hybrid" ? 55 : 85);
                c.Clear(bg);
                using (var paint = new SKPaint { Color = new SKColor((byte)(bg.Red * 9 / 10), (byte)(bg.Green * 9 / 10), (byte)(bg.Blue * 9 / 10)), IsAntialias = true })
                {
                    for (int i = 0; i < 600; i++) { c.DrawCircle(rnd.Next(256), rnd.Next(256), 1 + rnd.Next(3), paint); }
                    paint.Color = new SKColor(0, 0, 0, 40);
                    paint.StrokeWidth = 1;
                    for (int g = 0; g <= 256; g += 32)
                    {
                        c.DrawLine(g, 0, g, 256, paint);
                        c.DrawLine(0, g, 256, g, paint);
                    }
                    paint.Color = SKColors.Black;
                    paint.TextSize = 28;
                    paint.TextAlign = SKTextAlign.Center;
                    c.DrawText(z + "/" + x + "/" + y, 128, 138, paint);
                }
                using (SKImage img = SKImage.FromBitmap(bmp))
                {
                    bool png = ext == ".png";
                    byte[] b = img.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 85).ToArray();
                    return new Reply { body = b, type = png ? "image/png" : "image/jpeg" };
                }
            }
        }
    }
}
