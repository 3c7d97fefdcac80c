using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvoRo
{
    /// <summary>
    /// A field of a layer as the map file defines it.
    /// </summary>
    public class FieldDef
    {
        public string name;
        public string type;             // a FieldTypes name
        public int physicalOrder;       // index of the value in a feature record; 0 is the Name field
        public string defaultValue = "";
        public string units = "";
        public string[] pickList = new string[0];
    }

    /// <summary>
    /// One field value set by a form.
    /// </summary>
    public class FormEdit
    {
        public string fieldName;
        public string value;

        public FormEdit(string fieldName, string value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }
    }

    /// <summary>
    /// A feature: its id, its entity and its values by physical order.
    /// </summary>
    public class FeatureRec
    {
        public int fid;
        [JsonIgnore]
        public Ent ent;
        public JObject geom;
        public string[] values = new string[0];

        public int getFid()
        {
            return fid;
        }

        public string getFieldText(int physicalOrder)
        {
            if (physicalOrder < 0 || physicalOrder >= values.Length || values[physicalOrder] == null)
            {
                return "";
            }
            return values[physicalOrder];
        }
    }

    /// <summary>
    /// The pending edits of one feature, as stored in the layer's edit file. A negative fid is a
    /// new feature, with its geometry.
    /// </summary>
    public class EditRec
    {
        public int fid;
        public JObject geom;
        public List<FormEdit> edits = new List<FormEdit>();
    }

    /// <summary>
    /// The store of a layer's features (features.json from the server) and of its pending edits
    /// (the edit file that is uploaded at sync).
    /// </summary>
    public class FtrLayer
    {
        public List<FeatureRec> m_features = new List<FeatureRec>();
        public List<EditRec> m_edits = new List<EditRec>();

        public void Load(string featuresPath, string editPath)
        {
            if (File.Exists(featuresPath))
            {
                m_features = JsonConvert.DeserializeObject<List<FeatureRec>>(File.ReadAllText(featuresPath));
                foreach (FeatureRec f in m_features)
                {
                    f.ent = MakeEnt(f.geom, f.fid);
                }
            }
            if (File.Exists(editPath))
            {
                m_edits = JsonConvert.DeserializeObject<List<EditRec>>(File.ReadAllText(editPath));
            }
        }

        public void SaveEdits(string editPath)
        {
            if (m_edits.Count == 0)
            {
                File.Delete(editPath);
                return;
            }
            File.WriteAllText(editPath, JsonConvert.SerializeObject(m_edits));
        }

        /// <summary>
        /// Builds the entity of a {"type":..,"coords":[[lon,lat],..]} geometry.
        /// </summary>
        public static Ent MakeEnt(JObject geom, int fid)
        {
            if (geom == null)
            {
                return null;
            }
            double[][] pts = geom["coords"].ToObject<double[][]>();
            Ent e;
            switch ((string)geom["type"])
            {
                case "P":
                    e = new PolyEnt(pts);
                    break;
                case "G":
                    e = new AreaEnt(pts);
                    break;
                default:
                    e = new PointEnt(pts[0][1], pts[0][0]);
                    break;
            }
            e.ftrId = fid;
            return e;
        }

        /// <summary>
        /// The stored features followed by the pending new ones.
        /// </summary>
        public List<FeatureRec> GetAll()
        {
            List<FeatureRec> all = new List<FeatureRec>(m_features);
            foreach (EditRec er in m_edits)
            {
                if (er.fid < 0 && er.geom != null)
                {
                    all.Add(new FeatureRec() { fid = er.fid, geom = er.geom, ent = MakeEnt(er.geom, er.fid) });
                }
            }
            return all;
        }

        public int NextNewFid()
        {
            int fid = -1;
            foreach (EditRec er in m_edits)
            {
                if (er.fid <= fid) fid = er.fid - 1;
            }
            return fid;
        }

        EditRec find(int fid)
        {
            return m_edits.Find(er => er.fid == fid);
        }

        /// <summary>
        /// Adds edits to the feature's record, or replaces them all when replace is set.
        /// </summary>
        public void AddEdits(int fid, Ent e, List<FormEdit> edits, bool replace)
        {
            EditRec er = find(fid);
            if (er == null)
            {
                er = new EditRec() { fid = fid };
                m_edits.Add(er);
            }
            if (e != null && fid < 0)
            {
                er.geom = JObject.Parse(e.getJson());
            }
            if (replace)
            {
                er.edits.Clear();
            }
            er.edits.AddRange(edits);
        }

        /// <summary>
        /// The feature's pending edits merged: a later value of a field replaces an earlier one,
        /// but "{+}" notes and attachments all stay, in order.
        /// </summary>
        public List<FormEdit> GetFormEdits(int fid)
        {
            List<FormEdit> merged = new List<FormEdit>();
            EditRec er = find(fid);
            if (er == null)
            {
                return merged;
            }
            foreach (FormEdit fe in er.edits)
            {
                if (fe.value == null || !fe.value.StartsWith("{+}"))
                {
                    merged.RemoveAll(m => String.Compare(m.fieldName, fe.fieldName, true) == 0);
                }
                merged.Add(fe);
            }
            return merged;
        }
    }
}
