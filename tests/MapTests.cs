using System;
using System.IO;
using System.Linq;
using NorvoRo;
using Plugin.Connectivity;
using SkiaSharp;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>
    /// The map screen: features drawn where they are, taps finding features, background and .ovt tiles.
    /// </summary>
    public class MapTests
    {
        static void openSampleTown()
        {
            TestPhone.Account(1);
            TestPhone.PlaceMap(1);
        }

        static SKBitmap shot()
        {
            TestPhone.Do("screen");
            return SKBitmap.Decode(Environment.GetEnvironmentVariable("NORVORO_SCREEN_PNG"));
        }

        // True when a pixel within 4 px of x, y has colour c (give or take antialiasing).
        static bool colourNear(SKBitmap bmp, int x, int y, SKColor c)
        {
            for (int dx = -4; dx <= 4; dx++)
                for (int dy = -4; dy <= 4; dy++)
                {
                    SKColor p = bmp.GetPixel(x + dx, y + dy);
                    if (Math.Abs(p.Red - c.Red) + Math.Abs(p.Green - c.Green) + Math.Abs(p.Blue - c.Blue) < 40)
                        return true;
                }
            return false;
        }

        [Fact]
        public void OpenMapDrawsFeaturesWhereTheyAreAndPans()
        {
            TestPhone.Launch(() =>
            {
                openSampleTown();
                // a street tile cut off inside its third record, as by an interrupted download
                string tile = Path.Combine(TestPhone.PhoneData, "OSM", "t03_1041_1353.ovt");
                Directory.CreateDirectory(Path.GetDirectoryName(tile));
                File.WriteAllBytes(tile, File.ReadAllBytes(Path.Combine(TestPhone.ServerData, "osm", "t03_1041_1353.ovt")).Take(100).ToArray());
            });
            SKColor poles = SKColor.Parse("#d01010");
            MainPage.Current.m_view.scale(-75.6990, 45.4195, out int x, out int y);    // pole P-102
            Assert.InRange(x, 10, 470);
            Assert.InRange(y, 10, 790);
            Assert.True(colourNear(shot(), x, y, poles));

            TestPhone.Do("pan 100 0");
            MainPage.Current.m_view.scale(-75.6990, 45.4195, out int x2, out int y2);
            Assert.Equal((x + 100, y), (x2, y2));
            SKBitmap bmp = shot();
            Assert.True(colourNear(bmp, x2, y2, poles));
            Assert.False(colourNear(bmp, x, y, poles));

            // zoomed in between two vertices of Bank Street that lie far off the screen
            FeatureTests.Ui(() => MainPage.Current.m_view.SetView(45.4225, -75.6994, 18));
            MainPage.Current.m_view.scale(-75.69945, 45.4225, out x, out y);
            Assert.True(colourNear(shot(), x, y, SKColor.Parse("ffccaa")));
        }

        [Fact]
        public void TapFindsPointsBeforeLinesBeforeAreas()
        {
            TestPhone.Launch(openSampleTown);
            // Inside the bounds of the Feeder A line but away from every shape.
            string s = TestPhone.Do("tapmap 45.4222 -75.7010") + TestPhone.Do("screen");
            Assert.DoesNotContain("Poles", s);
            Assert.DoesNotContain("Cables", s);
            Assert.DoesNotContain("Parcels", s);

            // P-103 is a vertex of Feeder A and lies in Lot 14.
            TestPhone.Do("tapmap 45.4225 -75.6970");
            s = TestPhone.Do("screen");
            Assert.Contains("Poles", s);
            Assert.Contains("\nHeight\n40\n", s);

            // Feeder A between its vertices, inside Lot 14.
            TestPhone.Do("tapmap 45.4213 -75.6978");
            s = TestPhone.Do("screen");
            Assert.Contains("Cables", s);
            Assert.Contains("Copper", s);
            Assert.DoesNotContain("Height", s);

            TestPhone.Do("tapmap 45.4210 -75.6965");
            s = TestPhone.Do("screen");
            Assert.Contains("Parcels", s);
            Assert.Contains("Town of Sample", s);
        }

        [Fact]
        public void OfflineDrawsCroppedCoarserTileThenOnlineFetchesTiles()
        {
            LatLon spot = new LatLon(45.4160, -75.6950);    // no feature here
            SKColor[] quarter = { SKColors.Magenta, SKColors.Cyan, SKColors.Yellow, SKColors.Black };
            Geom.WToZtp(Geom.LLToW(spot), 14, out int tx, out int ty, out SPoint px);
            string osm = null;
            TestPhone.Launch(() =>
            {
                openSampleTown();
                CrossConnectivity.Offline = true;
                // Only a zoom 14 tile is cached, each quarter in its own colour.
                osm = Path.Combine(TestPhone.PhoneData, "OSM");
                Directory.CreateDirectory(osm);
                using (var bmp = new SKBitmap(256, 256))
                using (var c = new SKCanvas(bmp))
                {
                    for (int q = 0; q < 4; q++)
                        c.DrawRect(q % 2 * 128, q / 2 * 128, 128, 128, new SKPaint { Color = quarter[q] });
                    File.WriteAllBytes(Path.Combine(osm, "Ba_14_" + tx + "_" + ty + ".png"), SKImage.FromBitmap(bmp).Encode().ToArray());
                }
            });
            MainPage.Current.m_view.scale(spot.lon, spot.lat, out int x, out int y);
            SKColor want = quarter[(px.x >= 128 ? 1 : 0) + (px.y >= 128 ? 2 : 0)];
            Assert.Equal(want, shot().GetPixel(x, y));
            Assert.Empty(Directory.GetFiles(osm, "Ba_15_*"));

            CrossConnectivity.Offline = false;
            TestPhone.Do("pan 0 0");
            Geom.WToZtp(Geom.LLToW(spot), 15, out tx, out ty, out px);
            string fetched = Path.Combine(osm, "Ba_15_" + tx + "_" + ty + ".png");
            Assert.True(TestPhone.WaitFor(() => File.Exists(fetched)));
        }

        [Fact]
        public void MissingStreetTileIsFetchedOncePerView()
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                TestPhone.Launch(openSampleTown);
                TestPhone.Do("screen");
                TestPhone.Do("screen");
                string tile = Path.Combine(TestPhone.PhoneData, "OSM", "t03_1041_1353.ovt");
                Assert.Equal(File.ReadAllBytes(Path.Combine(TestPhone.ServerData, "osm", "t03_1041_1353.ovt")), File.ReadAllBytes(tile));
                // The 3 degree tile is absent on the server: asked once for this view, again for a new one.
                Assert.Equal(1, count(log, "getOsmTile&size=3.0"));
                TestPhone.Do("pan 100 0");
                Assert.True(TestPhone.WaitFor(() => count(log, "getOsmTile&size=3.0") == 2));
                Assert.Equal(1, count(log, "getOsmTile&size=0.3"));

                // a view across the street tile edge at lon 14.7 asks for the tiles on both sides
                FeatureTests.Ui(() => MainPage.Current.m_view.SetView(45.45, 14.7, 14));
                TestPhone.Do("pan 0 0");
                Assert.True(TestPhone.WaitFor(() => count(log, "getOsmTile&size=0.3&lon=14.4&lat=45.3") == 1
                    && count(log, "getOsmTile&size=0.3&lon=14.7&lat=45.3") == 1));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        static int count(StringWriter log, string what)
        {
            return log.ToString().Split('\n').Count(l => l.Contains(what));
        }
    }
}
