using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;

namespace NorvoRo
{
    /// <summary>
    /// An offline map: the map file the server's getmap sends (its MapRecord and layer
    /// definitions), stored as Maps/MID.json under the app's data folder.
    /// </summary>
    public class Map
    {
        public MapRecord map;
        public Layer[] layers = new Layer[0];

        public static string GetMapPath(int mid)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maps");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, mid.ToString() + ".json");
        }

        /// <summary>
        /// The downloaded maps, without their features.
        /// </summary>
        public static ArrayList GetMapList()
        {
            ArrayList list = new ArrayList();
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(GetMapPath(0)), "*.json"))
            {
                Map m = loadFromFile(Tools.atoi(Path.GetFileNameWithoutExtension(file)), false);
                if (m != null)
                {
                    list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// Loads a map file, from custFolder when given; loadLayers also loads each layer's
        /// features and edits. Returns null when the file is missing or unreadable.
        /// </summary>
        public static Map loadFromFile(int mid, bool loadLayers, string custFolder = null)
        {
            string path = custFolder == null ? GetMapPath(mid) : Path.Combine(custFolder, mid.ToString() + ".json");
            try
            {
                Map m = JsonConvert.DeserializeObject<Map>(File.ReadAllText(path));
                foreach (Layer layer in m.layers)
                {
                    layer.Load(loadLayers);
                }
                return m;
            }
            catch (Exception x)
            {
                MainPage.log("Map " + mid + " not loaded: " + x.Message);
                return null;
            }
        }

        public bool areMapEditsPending()
        {
            foreach (Layer layer in layers)
            {
                if (layer.hasPendingEdits())
                {
                    return true;
                }
            }
            return false;
        }

        public Layer GetLayerByName(string name)
        {
            foreach (Layer layer in layers)
            {
                if (layer.name == name)
                {
                    return layer;
                }
            }
            return null;
        }
    }
}
