using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SkiaSharp;

namespace NorvoRo
{
    /// <summary>
    /// A picture waiting for upload at the next sync.
    /// </summary>
    public class QuedPic
    {
        public string path;
        public int failCount;
        [JsonIgnore]
        public bool remove;
    }

    /// <summary>
    /// A map layer: its definition from the map file, its features and pending edits (FtrLayer),
    /// drawing, and the queue of pictures to upload.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Layer
    {
        [JsonProperty]
        public int lid;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string color;
        [JsonProperty("readOnly")]
        public bool m_readOnly;
        [JsonProperty]
        public bool allowPoints;
        [JsonProperty]
        public bool allowViewerNotes;
        [JsonProperty]
        public bool allowViewerDocs;
        [JsonProperty]
        public List<FieldDef> fields = new List<FieldDef>();

        public ArrayList m_sortedFields = new ArrayList();
        public FtrLayer m_ftrs = new FtrLayer();
        Dictionary<string, string> m_previousValues = new Dictionary<string, string>();

        public string EditFilePath
        {
            get { return Path.Combine(GetLayerDir(lid), "edits.json"); }
        }

        string picQuePath
        {
            get { return Path.Combine(GetLayerDir(lid), "picque.json"); }
        }

        /// <summary>
        /// The layer's folder, created when missing.
        /// </summary>
        public static string GetLayerDir(int lid)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Layers", lid.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Load(bool loadFeatures)
        {
            List<FieldDef> sorted = new List<FieldDef>(fields);
            sorted.Sort((a, b) => a.physicalOrder.CompareTo(b.physicalOrder));
            m_sortedFields = new ArrayList(sorted);
            if (loadFeatures)
            {
                m_ftrs.Load(Path.Combine(GetLayerDir(lid), "features.json"), EditFilePath);
            }
        }

        public List<FormEdit> GetFormEdits(int fid)
        {
            return m_ftrs.GetFormEdits(fid);
        }

        public void ApplyFormEdit(int fid, List<FormEdit> edits)
        {
            m_ftrs.AddEdits(fid, null, edits, false);
            m_ftrs.SaveEdits(EditFilePath);
        }

        public void ApplyNewFtrEdit(List<FormEdit> edits, Ent E)
        {
            m_ftrs.AddEdits(E.ftrId, E, edits, false);
            m_ftrs.SaveEdits(EditFilePath);
        }

        public void ApplyNewFtrReEdit(int fid, List<FormEdit> edits, Ent E)
        {
            m_ftrs.AddEdits(fid, E, edits, true);
            m_ftrs.SaveEdits(EditFilePath);
        }

        /// <summary>
        /// Returns true with the locked value of a field from the last new feature; else false with "".
        /// </summary>
        public bool getPreviousValue(string fieldName, out string val)
        {
            if (m_previousValues.TryGetValue(fieldName, out val) && val != null)
            {
                return true;
            }
            val = "";
            return false;
        }

        public void setPreviousValue(string fieldName, string val)
        {
            m_previousValues[fieldName] = val;
        }

        public List<QuedPic> getPicQue()
        {
            if (!File.Exists(picQuePath))
            {
                return new List<QuedPic>();
            }
            return JsonConvert.DeserializeObject<List<QuedPic>>(File.ReadAllText(picQuePath));
        }

        /// <summary>
        /// Saves the queue less the pictures marked remove.
        /// </summary>
        public void savePicQue(List<QuedPic> que)
        {
            que.RemoveAll(qp => qp.remove);
            if (que.Count == 0)
            {
                File.Delete(picQuePath);
                return;
            }
            File.WriteAllText(picQuePath, JsonConvert.SerializeObject(que));
        }

        public void queNewPic(string path)
        {
            List<QuedPic> que = getPicQue();
            que.Add(new QuedPic() { path = path });
            savePicQue(que);
        }

        /// <summary>
        /// Queues the local files that pending "{+}" edits attach but that are not queued yet,
        /// such as files added from the gallery.
        /// </summary>
        public void convertLegacyPics()
        {
            List<QuedPic> que = getPicQue();
            foreach (EditRec er in m_ftrs.m_edits)
            {
                foreach (FormEdit fe in er.edits)
                {
                    if (fe.value != null && fe.value.StartsWith("{+}") && File.Exists(fe.value.Substring(3)) && !que.Exists(qp => qp.path == fe.value.Substring(3)))
                    {
                        que.Add(new QuedPic() { path = fe.value.Substring(3) });
                    }
                }
            }
            savePicQue(que);
        }

        public bool hasPendingEdits()
        {
            return File.Exists(EditFilePath) || File.Exists(picQuePath);
        }

        /// <summary>
        /// Draws the features in the view in the layer's colour, labelled with their Name field.
        /// </summary>
        public void Draw(MapView view, SKCanvas canvas)
        {
            SKPaint paint = new SKPaint();
            paint.Color = Tools.htmlToSKColor(color);
            paint.StrokeWidth = (float)(3 * view.scaleFactor);
            paint.IsAntialias = true;

            SKPaint textPen = new SKPaint();
            textPen.Color = SKColors.Black;
            textPen.TextSize = (int)(13.0 * view.scaleFactor);
            textPen.TextAlign = SKTextAlign.Left;
            textPen.IsAntialias = true;
            SKPaint haloPen = textPen.Clone();
            haloPen.Color = SKColors.White;
            haloPen.IsStroke = true;
            haloPen.StrokeWidth = (float)(3.0 * view.scaleFactor);

            LatLonBox extents = view.GetExtents();
            foreach (FeatureRec f in GetFeatures())
            {
                PtsEnt e = f.ent as PtsEnt;
                if (e == null || !e.overlaps(extents))
                {
                    continue;
                }
                e.draw(view, canvas, paint);
                view.scale(e.getRepresentativePoint(), out int x, out int y);
                drawLabel(canvas, f.getFieldText(0), textPen, haloPen, x + (int)(9 * view.scaleFactor), y, 0.0);
            }
        }

        /// <summary>
        /// The features, a pending new one with its pending values (notes and attachments aside)
        /// as its record.
        /// </summary>
        public List<FeatureRec> GetFeatures()
        {
            List<FeatureRec> all = m_ftrs.GetAll();
            foreach (FeatureRec f in all)
            {
                if (f.fid < 0)
                {
                    f.values = new string[fields.Count == 0 ? 0 : fields.Max(fd => fd.physicalOrder) + 1];
                    foreach (FormEdit fe in GetFormEdits(f.fid))
                    {
                        FieldDef fd = fields.Find(d => String.Compare(d.name, fe.fieldName, true) == 0);
                        if (fd != null && fe.value != null && !fe.value.StartsWith("{+}"))
                        {
                            f.values[fd.physicalOrder] = fe.value;
                        }
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// Draws text with a halo at x, y, turned by angle degrees.
        /// </summary>
        public static void drawLabel(SKCanvas canvas, string text, SKPaint textPen, SKPaint haloPen, int x, int y, double angle)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            canvas.Save();
            canvas.RotateDegrees((float)angle, x, y);
            canvas.DrawText(text, x, y, haloPen);
            canvas.DrawText(text, x, y, textPen);
            canvas.Restore();
        }

        /// <summary>
        /// The feature of the given entity type whose shape touches the box, or null.
        /// </summary>
        public FeatureRec FindFeature(LatLonBox box, char entType)
        {
            foreach (FeatureRec f in GetFeatures())
            {
                if (f.ent != null && f.ent.entType == entType && f.ent.overlaps(box))
                {
                    return f;
                }
            }
            return null;
        }
    }
}
