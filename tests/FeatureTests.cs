/*
 * Drives a launched phone app through text commands sent to TestPhone.Do. Results are checked in
 * two places: the edit queue the app writes to edits.json under each layer folder, and the screen
 * text the commands return. Each queued record is keyed by fid and holds an ordered list of field
 * edits, and value reads the last one for a field. Next picks a value out of the screen dump by
 * its label. Code that touches MainPage.Current objects directly goes through Ui, so those objects
 * are only used on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>
    /// Identify and edit, add points, trace, notes and pictures on the Sample Town map, and the
    /// rules of the form controls they rest on.
    /// </summary>
    public class FeatureTests
    {
        /// <summary>
        /// Launches the phone with account 1 and map 1 placed before start; any env strings are
        /// handed to Launch unchanged.
        /// </summary>
        static void openMap(params string[] env)
        {
            TestPhone.Launch(() => { TestPhone.Account(1); TestPhone.PlaceMap(1); }, env);
        }

        /// <summary>
        /// Runs f on the phone's UI thread.
        /// </summary>
        internal static T Ui<T>(Func<T> f)
        {
            // Result blocks the test thread until f has run on the UI thread and returns its
            // value; an exception thrown by f surfaces wrapped in an AggregateException.
            return Device.InvokeOnMainThreadAsync(f).Result;
        }

        /// <summary>
        /// Action form of Ui; Wait blocks until the action has finished on the UI thread.
        /// </summary>
        internal static void Ui(Action a)
        {
            Device.InvokeOnMainThreadAsync(a).Wait();
        }

        /// <summary>
        /// A missing queue file reads as an empty array, so a count taken before anything is
        /// applied is 0 rather than an exception. Layer 3 is the one the pole edits in these tests
        /// land in.
        /// </summary>
        static JArray edits(int lid)
        {
            string path = Path.Combine(TestPhone.PhoneData, "Layers", lid.ToString(), "edits.json");
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }

        /// <summary>
        /// Returns null when no record has the fid; new features queue under negative fids,
        /// starting at -1.
        /// </summary>
        static JToken record(int lid, int fid)
        {
            return edits(lid).FirstOrDefault(r => (int)r["fid"] == fid);
        }

        /// <summary>
        /// The last value a record gives the field, or null.
        /// </summary>
        static string value(JToken rec, string field)
        {
            // Searching from the end means a field edited twice yields its latest value; when the
            // field is absent, LastOrDefault gives null and ?[] turns that into a null result
            // instead of throwing.
            return (string)rec["edits"].LastOrDefault(e => (string)e["fieldName"] == field)?["value"];
        }

        /// <summary>
        /// The screen line after the first line that is label.
        /// </summary>
        internal static string Next(string screen, string label)
        {
            string[] lines = screen.Split('\n');
            // Only a whole line equal to label matches: for the screen "Height\n42" and the label
            // "Height", i is 0 and the result is "42". A missing label, or one on the last line,
            // gives null.
            int i = Array.IndexOf(lines, label);
            return i >= 0 && i + 1 < lines.Length ? lines[i + 1] : null;
        }

        [Fact]
        public void IdentifyEditApplyAndClose()
        {
            openMap();
            TestPhone.Do("tapmap 45.4210 -75.7015");     // pole P-101: Good, Height 35
            // Apply appears only once a field differs from the saved feature, so its absence is
            // checked before any typing.
            Assert.DoesNotContain("[btnApply.png]", TestPhone.Do("screen"));
            TestPhone.Do("type Height 42");
            TestPhone.Do("pick Damaged");
            Assert.Contains("[btnApply.png]", TestPhone.Do("screen"));
            TestPhone.Do("tap btnApply.png");
            // One record for fid 1 carries the typed Height, the picked Status and the two editor
            // stamps; Edited starts with today's date.
            JToken rec = Assert.Single(edits(3));
            Assert.Equal(1, (int)rec["fid"]);
            Assert.Equal("42", value(rec, "Height"));
            Assert.Equal("Damaged", value(rec, "Status"));
            Assert.Equal("demo", value(rec, "Edited By"));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), value(rec, "Edited"));
            // Tapping the same spot reopens the form, which now shows the applied 42 instead of
            // the saved 35.
            string s = TestPhone.Do("tapmap 45.4210 -75.7015") + TestPhone.Do("screen");
            Assert.Equal("42", Next(s, "Height"));
            TestPhone.Do("tap btnClose.png");

            TestPhone.Do("tapmap 45.4195 -75.6990");     // P-102, closed without applying
            TestPhone.Do("type Height 99");
            TestPhone.Do("tap btnClose.png");
            // Typing and then closing without Apply must leave the queue at its single record.
            Assert.Single(edits(3));

            // Parcels is read-only but viewers may add notes.
            s = TestPhone.Do("tapmap 45.41825 -75.7020") + TestPhone.Do("screen");
            Assert.Equal("J. Tremblay", Next(s, "Owner"));
            // The read-only field answers with an error string, while Notes accepts input and that
            // alone enables Apply.
            Assert.Contains("ERROR read-only field: Owner", TestPhone.Do("type Owner Someone"));
            Assert.DoesNotContain("ERROR", TestPhone.Do("type Notes Gate broken"));
            Assert.Contains("[btnApply.png]", TestPhone.Do("screen"));

            // A value a control cannot show (Photos not a document list): the fields built show
            // and the form closes.
            MainPage.Current.m_map.GetLayerByName("Poles").m_ftrs.m_features.Find(f => f.fid == 3).values[5] = "pole103.jpg";
            // Even with that value in place, the form still builds its fields up to Height.
            s = TestPhone.Do("tapmap 45.4225 -75.6970") + TestPhone.Do("screen");
            Assert.Equal("40", Next(s, "Height"));
            // The reply to Close is scanned so any exception text it reports fails the test.
            Assert.DoesNotContain("EXCEPTION", TestPhone.Do("tap btnClose.png"));
        }

        [Fact]
        public void AddPointLockAndReEdit()
        {
            openMap();
            TestPhone.Do("tap btnDraw.png");
            // A refused layer reports ERROR and leaves the picker open, so Poles can still be
            // picked next.
            Assert.Contains("ERROR", TestPhone.Do("pick Cables"));     // lines only
            Assert.Contains("ERROR", TestPhone.Do("pick Parcels"));    // read-only
            TestPhone.Do("pick Poles");
            TestPhone.Do("tap btnDrawPoint.png");
            // In point mode a map tap opens a new-feature form with Add instead of Apply, and
            // Created By is already filled.
            string s = TestPhone.Do("tapmap 45.4180 -75.6950") + TestPhone.Do("screen");
            Assert.Contains("[btnAdd.png]", s);
            Assert.Equal("demo", Next(s, "Created By"));
            TestPhone.Do("type Height 50");
            TestPhone.Do("tap Lock 2");                  // Height's lock (Status, Height, Installed)
            TestPhone.Do("tap btnAdd.png");
            // The added point queues under fid -1. Its geometry stores lon at coords[0][0] and lat
            // at coords[0][1], the reverse of the tapmap order.
            JToken rec = Assert.Single(edits(3));
            Assert.Equal(-1, (int)rec["fid"]);
            Assert.Equal("50", value(rec, "Height"));
            Assert.Equal(45.418, (double)rec["geom"]["coords"][0][1], 3);
            Assert.Equal(-75.695, (double)rec["geom"]["coords"][0][0], 3);

            // The locked value is preset on the next new point (closed without adding).
            TestPhone.Do("tap btnDrawPoint.png");
            s = TestPhone.Do("tapmap 45.4170 -75.6950") + TestPhone.Do("screen");
            Assert.Equal("50", Next(s, "Height"));
            TestPhone.Do("tap btnClose.png");

            // The pending point reopens and its re-edit replaces its record.
            s = TestPhone.Do("tapmap 45.4180 -75.6950") + TestPhone.Do("screen");
            Assert.Equal("50", Next(s, "Height"));
            TestPhone.Do("type Height 55");
            TestPhone.Do("tap btnApply.png");
            // Re-editing replaces the record rather than appending to it: one record, Height
            // listed once as 55 rather than 50 then 55, and Created By from the add kept.
            rec = Assert.Single(edits(3));
            Assert.Equal(-1, (int)rec["fid"]);
            Assert.Equal(new[] { "55" }, rec["edits"].Where(e => (string)e["fieldName"] == "Height").Select(e => (string)e["value"]));
            Assert.Equal("demo", value(rec, "Created By"));
        }

        [Fact]
        public void TraceAddsPointsUntilTheBarCloses()
        {
            // A unique file per run; the app reads fixes from it line by line, and the test
            // appends lines to feed in new fixes.
            string fixes = Path.Combine(Path.GetTempPath(), "fixes-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(fixes, "45.4180 -75.6950 70 3\n");
            TestPhone.Launch(() =>
            {
                TestPhone.PlaceMap(1);
                // This device.cfg selects the onboard GPS source, so btnGps starts reading the
                // fixes file.
                File.WriteAllText(Path.Combine(TestPhone.PhoneData, "device.cfg"), "{\"mid\":1,\"user\":\"demo\",\"pwd\":\"demo1234\",\"did\":3,\"gpsSource\":\"Device's Onboard GPS\"}");
            }, "NORVORO_GPS_FIXES=" + fixes);
            TestPhone.Do("tap btnGps.png");
            // hasFix(5, 0) accepts a fix at most 5 s old with no accuracy limit (see
            // GpsFixAndFollowRules); tracing starts only after that.
            Assert.True(TestPhone.WaitFor(() => Ui(() => MainPage.Current.m_gps.hasFix(5, 0))));
            TestPhone.Do("tap btnDraw.png");
            TestPhone.Do("pick Poles");
            TestPhone.Do("tap btnDrawGpsTrace.png");
            // Each fix is appended only after the previous one has produced a record, so points
            // arrive in order. The fix read before tracing began adds none, as the two expected
            // latitudes show.
            foreach (string lat in new[] { "45.4182", "45.4184" })
            {
                int before = edits(3).Count;
                File.AppendAllText(fixes, lat + " -75.6950 70 3\n");
                Assert.True(TestPhone.WaitFor(() => edits(3).Count > before));
            }
            Assert.Contains("Tracing Poles: 2 points", TestPhone.Do("screen"));
            Assert.Equal(new[] { 45.4182, 45.4184 }, edits(3).Select(r => (double)r["geom"]["coords"][0][1]));

            TestPhone.Do("tap btnClose.png");
            // Once the bar is closed, a further fix must add nothing; the 2.5 s wait gives the app
            // time to have read it.
            File.AppendAllText(fixes, "45.4186 -75.6950 70 3\n");
            TestPhone.Do("wait 2.5");
            Assert.Equal(2, edits(3).Count);
        }

        [Fact]
        public void NoteIsStampedAndShownUnderTheLog()
        {
            openMap();
            TestPhone.Do("tapmap 45.4195 -75.6990");     // P-102, empty log
            TestPhone.Do("type Notes Pole leaning north");
            TestPhone.Do("tap btnApply.png");
            // The header is today's date in M/dd/yyyy followed by the user; the queued value
            // prefixes it with {+} and puts the note text after a CRLF.
            string header = DateTime.Now.ToString("M/dd/yyyy") + " demo";
            Assert.Equal("{+}" + header + "\r\nPole leaning north", value(record(3, 2), "Notes"));

            string s = TestPhone.Do("tapmap 45.4195 -75.6990") + TestPhone.Do("screen");
            Assert.EndsWith(header + " | Pole leaning north", Next(s, "Notes"));
            // On reopening, the log line joins header and text with " | ". The text appears on no
            // other line, so the Notes editor starts empty.
            Assert.Single(s.Split('\n'), l => l.Contains("Pole leaning north"));   // the editor is empty
        }

        [Fact]
        public void PicturesAreQueuedAndUploadedAtSync()
        {
            // A unique base name lets the uploaded copy be found later by its prefix.
            string gallery = Path.Combine(Path.GetTempPath(), "gallery" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg");
            TestPhone.Launch(() =>
            {
                TestPhone.Account(1);
                TestPhone.PlaceMap(1);
                File.Copy(Path.Combine(TestPhone.ServerData, "docs", "3", "pole101.jpg"), gallery);
            }, "NORVORO_GALLERY=" + gallery);
            TestPhone.Do("tapmap 45.4210 -75.7015");     // P-101 with one document
            TestPhone.Do("tap \"1 Attachments\"");
            TestPhone.Do("tap \"Take Pic\"");
            // Take Pic queues exactly one picque.json entry, and its path names a .jpg that
            // already exists.
            JToken queued = Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(TestPhone.PhoneData, "Layers", "3", "picque.json"))));
            string photo = (string)queued["path"];
            Assert.EndsWith(".jpg", photo);
            Assert.True(File.Exists(photo));
            TestPhone.Do("tap \"Add File\"");
            TestPhone.Do("tap btnApply.png");
            // After Take Pic and Add File, the applied record carries two Photos edits.
            Assert.Equal(2, record(3, 1)["edits"].Count(e => (string)e["fieldName"] == "Photos"));

            TestPhone.Do("tap btnMenu.png");
            TestPhone.Do("tap \"Offline Maps\"");
            TestPhone.Do("tap btnSyncUp.png");
            // Sync up stores the taken photo under its own name and the gallery picture under its
            // base name plus an underscore, then removes the picture queue.
            string[] docs = Directory.GetFiles(Path.Combine(TestPhone.ServerData, "docs", "3")).Select(Path.GetFileName).ToArray();
            Assert.Contains(Path.GetFileName(photo), docs);
            Assert.Contains(docs, d => d.StartsWith(Path.GetFileNameWithoutExtension(gallery) + "_"));
            Assert.False(File.Exists(Path.Combine(TestPhone.PhoneData, "Layers", "3", "picque.json")));
        }

        /// <summary>
        /// What the text, pick and log controls report on an unchanged saved feature, a new one
        /// and an unchanged re-edit of a pending new one.
        /// </summary>
        [Fact]
        public void ControlsReportEditsByFormKind()
        {
            openMap();
            Layer poles = MainPage.Current.m_map.GetLayerByName("Poles");
            // Builds a throwaway FeatureForm for f on the UI thread and applies it at once, so
            // only what the controls report untouched reaches the queue. isNew chooses the
            // new-feature rules.
            Action<FeatureRec, bool> apply = (f, isNew) => Ui(() =>
                new FeatureForm(MainPage.Current, new StackLayout(), new StackLayout(), new ScrollView(), poles, f, f.ent, isNew, null).ApplyForm());
            // Lists a record's field names in queue order; throws a NullReferenceException when no
            // record exists for fid.
            Func<int, string[]> names = fid => record(3, fid)["edits"].Select(e => (string)e["fieldName"]).ToArray();

            // unchanged saved feature: only the editor stamps
            apply(poles.m_ftrs.m_features.Find(f => f.fid == 2), false);
            Assert.Equal(new[] { "Edited By", "Edited" }, names(2));

            // new feature: defaults and presets count, empty fields and an empty log do not
            PointEnt pt = new PointEnt(45.418, -75.695) { ftrId = poles.m_ftrs.NextNewFid() };
            apply(new FeatureRec() { fid = pt.ftrId, ent = pt }, true);
            string[] added = names(-1);
            Assert.Superset(new HashSet<string> { "Status", "Installed", "Created By", "Created" }, new HashSet<string>(added));
            Assert.DoesNotContain("Height", added);
            Assert.DoesNotContain("Notes", added);
            Assert.DoesNotContain("Photos", added);

            // unchanged re-edit: values are reported again, a pending note keeps its own header
            Ui(() => poles.ApplyNewFtrEdit(new List<FormEdit> { new FormEdit("Notes", "{+}1/02/2026 bob\r\nfirst note") }, pt));
            // Installed is read first, so the re-edit can be compared with whatever default it
            // took.
            string installed = value(record(3, -1), "Installed");
            apply(poles.m_ftrs.GetAll().Find(f => f.fid == -1), false);
            JToken rec = record(3, -1);
            Assert.Equal("Good", value(rec, "Status"));
            Assert.Equal(installed, value(rec, "Installed"));
            Assert.Equal("{+}1/02/2026 bob\r\nfirst note", value(rec, "Notes"));
            // A single Notes edit shows that the unchanged re-edit neither restamped nor repeated
            // the note.
            Assert.Single(rec["edits"], e => (string)e["fieldName"] == "Notes");

            // a default not in the pick list selects nothing: no value, and the re-edit applies
            poles.m_sortedFields.Cast<FieldDef>().First(f => f.name == "Status").defaultValue = "Fair";
            // A second new point after Status's default was set to a value missing from the pick
            // list.
            PointEnt pt2 = new PointEnt(45.417, -75.695) { ftrId = poles.m_ftrs.NextNewFid() };
            apply(new FeatureRec() { fid = pt2.ftrId, ent = pt2 }, true);
            apply(poles.m_ftrs.GetAll().Find(f => f.fid == pt2.ftrId), false);
            // Neither the add nor the re-edit reports Status, because no pick entry was selected.
            Assert.DoesNotContain("Status", names(pt2.ftrId));
        }

        /// <summary>
        /// LENGTH in ft and AREA in ac are the entity's measures converted; CENTROID is the first
        /// vertex.
        /// </summary>
        [Fact]
        public void ComputedFieldsShowConvertedMeasures()
        {
            openMap();
            PolyEnt feeder = (PolyEnt)MainPage.Current.m_map.GetLayerByName("Cables").m_ftrs.m_features[0].ent;
            AreaEnt lot = (AreaEnt)MainPage.Current.m_map.GetLayerByName("Parcels").m_ftrs.m_features[0].ent;

            string s = TestPhone.Do("tapmap 45.42025 -75.70025") + TestPhone.Do("screen");    // Feeder A
            // Divided by 0.3048, the metres in a foot, and formatted to one decimal; the form must
            // show exactly this string.
            Assert.Equal((feeder.GetLength() / 0.3048).ToString("0.0"), Next(s, "Length"));
            TestPhone.Do("tap btnClose.png");

            s = TestPhone.Do("tapmap 45.41825 -75.7020") + TestPhone.Do("screen");           // Lot 12
            // Divided by 4046.8564224, the square metres in an acre, and formatted to two
            // decimals.
            Assert.Equal((lot.GetArea() / 4046.8564224).ToString("0.00"), Next(s, "Area"));
            // CENTROID is the first vertex (FieldTypes).
            Assert.Equal(lot.coords[0][1].ToString("0.0000000") + " " + lot.coords[0][0].ToString("0.0000000"), Next(s, "Location"));
        }
    }
}
