// Phone stand-in: hosts the app on the Linux stand-in platform, lays the page out on a 480x800
// screen and takes touches as typed commands (tap, tapmap, pick, type, pan, zoom, answer, wait,
// screen). Usable from tests in the same process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MR.Gestures;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Button = Xamarin.Forms.Button;
using Image = Xamarin.Forms.Image;
using Label = Xamarin.Forms.Label;

namespace NorvoRo.Phone
{
    public static class PhoneHost
    {
        public const double Width = 480, Height = 800;

        static UiThread m_ui;
        static StringBuilder m_output = new StringBuilder();
        static bool m_answer = true;    // answer to the next alert

        /// <summary>
        /// Appends a line to the output the next Launch/Do returns.
        /// </summary>
        public static void Print(string line)
        {
            lock (m_output)
                m_output.AppendLine(line);
        }

        static string TakeOutput()
        {
            lock (m_output)
            {
                string s = m_output.ToString();
                m_output.Clear();
                return s;
            }
        }

        /// <summary>
        /// Sets up the platform on its UI thread; once per process.
        /// </summary>
        public static void Start()
        {
            if (m_ui != null)
                return;
            m_ui = new UiThread();
            // the app's data folder exists on a phone
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            m_ui.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(m_ui);
                Device.Info = new PhoneDeviceInfo();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<iMiscInfo, MiscInfo>();
                DependencyService.Register<iLocationService, LocationService>();
                DependencyService.Register<BtGpsDevice, BtGps>();
                DependencyService.Register<RadioDetectionListener, RadioDetection>();
                // On a real Xamarin.Forms platform this signal opens a dialog that waits for the
                // user. Here the alert is printed and answered at once with m_answer, which then
                // goes back to yes, so an "answer no" command affects only the next alert.
                MessagingCenter.Subscribe<Page, AlertArguments>(m_output, Page.AlertSignalName, (page, args) =>
                {
                    string buttons = String.Join("/", new string[] { args.Accept, args.Cancel }.Where(b => b != null));
                    Print("ALERT " + args.Title + ": " + args.Message + " [" + buttons + "]");
                    args.SetResult(m_answer);
                    m_answer = true;
                });
            });
        }

        /// <summary>
        /// Starts a new App, lays its page out and returns what was printed.
        /// </summary>
        public static string Launch()
        {
            m_ui.Invoke(() =>
            {
                var app = new App();
                Application.SetCurrentApplication(app);
                app.SendStart();
                LayoutPage();
            });
            m_ui.Settle();
            return TakeOutput();
        }

        /// <summary>
        /// Runs one command on the UI thread, lets the UI settle and returns what was printed.
        /// </summary>
        public static string Do(string commandLine)
        {
            string[] words = Words(commandLine);
            if (words.Length == 0)
                return TakeOutput();
            string rest = String.Join(" ", words.Skip(1));
            if (words[0] == "wait" && words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            else
            {
                m_ui.Invoke(() =>
                {
                    LayoutPage();
                    try
                    {
                        Run(words[0], words.Skip(1).ToArray(), rest);
                    }
                    catch (FormatException)
                    {
                        Print("ERROR bad numbers: " + commandLine);
                    }
                });
            }
            m_ui.Settle();
            return TakeOutput();
        }

        static void Run(string cmd, string[] args, string rest)
        {
            switch (cmd)
            {
                case "tap":
                    Tap(args);
                    break;
                case "tapmap":
                    if (args.Length != 2)
                        goto default;
                    MainPage.Current.m_view.scale(Num(args[1]), Num(args[0]), out int x, out int y);
                    MainPage.Current.m_mapTouch.RaiseTapped(new TapEventArgs(new Point(x, y)));
                    break;
                case "pick":
                    Picker picker = Visible().OfType<Picker>().FirstOrDefault(p => p.Items.Contains(rest));
                    if (picker == null)
                        Print("ERROR no picker holds " + rest);
                    else
                        picker.SelectedItem = rest;
                    break;
                case "type":
                    TypeText(args);
                    break;
                case "pan":
                    if (args.Length != 2)
                        goto default;
                    Point delta = new Point(Num(args[0]), Num(args[1]));
                    MainPage.Current.m_mapTouch.RaisePanning(new PanEventArgs { DeltaDistance = delta, TotalDistance = delta, Center = new Point(Width / 2, Height / 2) });
                    break;
                case "zoom":
                    if (args.Length != 1)
                        goto default;
                    double f = Num(args[0]);
                    MainPage.Current.m_mapTouch.RaisePinching(new PinchEventArgs { DeltaScale = f, TotalScale = f, Center = new Point(Width / 2, Height / 2) });
                    break;
                case "answer":
                    if (rest != "yes" && rest != "no")
                        goto default;
                    m_answer = rest == "yes";
                    break;
                case "screen":
                    Screen();
                    break;
                default:
                    Print("ERROR unknown command: " + cmd + " " + rest);
                    break;
            }
        }

        /// <summary>
        /// The words of a command line; a "quoted text" is one word.
        /// </summary>
        static string[] Words(string line)
        {
            var words = new List<string>();
            string[] parts = line.Split('"');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 1)
                    words.Add(parts[i]);
                else
                    words.AddRange(parts[i].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            return words.ToArray();
        }

        static double Num(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets IsPlatformEnabled on the page tree and lays it out on the screen.
        /// </summary>
        static void LayoutPage()
        {
            Page page = Application.Current?.MainPage;
            if (page == null)
                return;
            // Xamarin.Forms gives no size request for an element whose IsPlatformEnabled is unset,
            // a flag that a native renderer normally sets. Setting it across the tree lets Layout
            // size the page's children on the fixed 480x800 screen.
            foreach (VisualElement ve in Tree(page).OfType<VisualElement>())
                ve.IsPlatformEnabled = true;
            page.Layout(new Rectangle(0, 0, Width, Height));
            page.ForceLayout();
            foreach (Layout layout in Tree(page).OfType<Layout>())
                layout.ForceLayout();
        }

        /// <summary>
        /// The elements of the page in tree order.
        /// </summary>
        static IEnumerable<Element> Tree(Element e)
        {
            yield return e;
            foreach (Element child in ((IElementController)e).LogicalChildren.ToList())
                foreach (Element d in Tree(child))
                    yield return d;
        }

        static bool IsVisible(Element e)
        {
            for (; e != null; e = e.Parent)
                if (e is VisualElement ve && !ve.IsVisible)
                    return false;
            return true;
        }

        /// <summary>
        /// The visible elements in tree order, less those under a later element with a background.
        /// </summary>
        static IEnumerable<Element> Visible()
        {
            var shown = Tree(Application.Current.MainPage).Where(IsVisible).ToList();
            var covers = shown.OfType<VisualElement>().Where(c => c.BackgroundColor.A > 0.5 && !(c is Page)).ToList();
            // A real screen hit-tests what is drawn. Here an element counts as hidden when a later
            // element in tree order that is neither its ancestor nor its descendant has a
            // background alpha over 0.5 and contains its centre. For example, a framed popup added
            // after the map buttons hides the buttons it overlaps.
            return shown.Where((e, i) => !(e is VisualElement ve) || !covers.Any(c => shown.IndexOf(c) > i && !IsInside(c, e) && !IsInside(e, c) && Covers(c, ve)));
        }

        static bool IsInside(Element e, Element ancestor)
        {
            for (; e != null; e = e.Parent)
                if (e == ancestor)
                    return true;
            return false;
        }

        static bool Covers(VisualElement c, VisualElement e)
        {
            Point p = ScreenPos(e), q = ScreenPos(c);
            double x = p.X + e.Width / 2, y = p.Y + e.Height / 2;
            return x >= q.X && x <= q.X + c.Width && y >= q.Y && y <= q.Y + c.Height;
        }

        /// <summary>
        /// Top left corner of e on the screen.
        /// </summary>
        static Point ScreenPos(VisualElement e)
        {
            double x = 0, y = 0;
            for (Element p = e; p is VisualElement v && !(p is Page); p = p.Parent)
            {
                x += v.X + v.TranslationX;
                y += v.Y + v.TranslationY;
                if (p.Parent is ScrollView sv)
                {
                    x -= sv.ScrollX;
                    y -= sv.ScrollY;
                }
            }
            return new Point(x, y);
        }

        /// <summary>
        /// The text a user sees on e (null when it shows none).
        /// </summary>
        static string TextOf(Element e)
        {
            switch (e)
            {
                case Label l: return l.Text ?? l.FormattedText?.ToString();
                case Button b: return b.Text;
                case Entry en: return en.IsPassword && !String.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : en.Text;
                case Editor ed: return ed.Text;
                case Picker p: return p.SelectedItem?.ToString() ?? p.Title;
                case Image i:
                    if (i.Source is FileImageSource fs)
                        return Path.GetFileName(fs.File);
                    if (i.Source is UriImageSource us)
                    {
                        string u = us.Uri.ToString();
                        return Uri.UnescapeDataString(u.Substring(u.LastIndexOfAny(new char[] { '/', '=' }) + 1));
                    }
                    return null;
            }
            return null;
        }

        static bool Matches(Element e, string text)
        {
            string t = TextOf(e);
            return t != null && (t == text || t.Trim() == text.Trim());
        }

        static void Tap(string[] args)
        {
            int n = 1;
            string text = String.Join(" ", args);
            var found = Visible().Where(e => (e is Label || e is Button || e is Image) && Matches(e, text)).ToList();
            if (found.Count == 0 && args.Length > 1 && int.TryParse(args[args.Length - 1], out n))
            {
                text = String.Join(" ", args.Take(args.Length - 1));
                found = Visible().Where(e => (e is Label || e is Button || e is Image) && Matches(e, text)).ToList();
            }
            if (found.Count < n || n < 1)
            {
                Print("ERROR not found: " + String.Join(" ", args));
                return;
            }
            VisualElement target = (VisualElement)found[n - 1];
            Point pos = ScreenPos(target);
            Point centre = new Point(pos.X + target.Width / 2, pos.Y + target.Height / 2);
            // Instead of platform hit-testing, the tap goes to the nearest gesture-aware ancestor,
            // with the point made relative to that element, or to a Button through SendClicked.
            // The walk stops at the first disabled element on the way up.
            for (Element e = target; e != null; e = e.Parent)
            {
                if (e is VisualElement ve && !ve.IsEnabled)
                    break;
                if (e is IGestureAware g)
                {
                    Point origin = ScreenPos((VisualElement)e);
                    g.RaiseTapped(new TapEventArgs(new Point(centre.X - origin.X, centre.Y - origin.Y)));
                    return;
                }
                if (e is Button b)
                {
                    b.SendClicked();
                    return;
                }
            }
            Print("ERROR not tappable: " + text);
        }

        /// <summary>
        /// FIELD is the longest run of leading words naming a label or an entry's placeholder.
        /// </summary>
        static void TypeText(string[] args)
        {
            for (int k = args.Length; k >= 1; k--)
            {
                string field = String.Join(" ", args.Take(k));
                string text = String.Join(" ", args.Skip(k));
                bool afterLabel = false;
                foreach (Element e in Visible())
                {
                    if (e is Label && Matches(e, field))
                        afterLabel = true;
                    if ((e is Entry en && (afterLabel || en.Placeholder == field)) || (e is Editor && afterLabel))
                    {
                        if (!((VisualElement)e).IsEnabled)
                            Print("ERROR read-only field: " + field);
                        else if (e is Entry entry)
                            entry.Text = text;
                        else
                            ((Editor)e).Text = text;
                        return;
                    }
                }
            }
            Print("ERROR no field: " + String.Join(" ", args));
        }

        /// <summary>
        /// Prints the visible texts top to bottom and writes the canvases to a PNG.
        /// </summary>
        static void Screen()
        {
            var items = new List<Tuple<Point, string>>();
            var canvases = new List<SKCanvasView>();
            canvases.AddRange(Tree(Application.Current.MainPage).Where(IsVisible).OfType<SKCanvasView>());
            foreach (Element e in Visible())
            {
                string text = TextOf(e);
                if (String.IsNullOrEmpty(text))
                    continue;
                if (e is Image)
                    text = "[" + text + "]";
                items.Add(Tuple.Create(ScreenPos((VisualElement)e), text.Replace("\r\n", "\n").Replace("\n", " | ")));
            }
            foreach (var item in items.OrderBy(i => Math.Round(i.Item1.Y)).ThenBy(i => i.Item1.X))
                Print(item.Item2);

            string path = Path.GetFullPath(Environment.GetEnvironmentVariable("NORVORO_SCREEN_PNG") ?? "screen.png");
            using (var surface = SKSurface.Create(new SKImageInfo((int)Width, (int)Height)))
            {
                surface.Canvas.Clear(SKColors.White);
                foreach (SKCanvasView cv in canvases)
                {
                    // The stub's InvalidateSurface paints at once into Snapshot, unlike the real
                    // view, which only schedules a redraw; that is why the snapshot can be drawn
                    // right after this call.
                    cv.InvalidateSurface();
                    if (cv.Snapshot == null)
                        continue;
                    Point pos = ScreenPos(cv);
                    surface.Canvas.DrawImage(cv.Snapshot, new SKRect((float)pos.X, (float)pos.Y, (float)(pos.X + cv.Width), (float)(pos.Y + cv.Height)));
                }
                using (var image = surface.Snapshot())
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var file = File.Create(path))
                    data.SaveTo(file);
            }
            Print("PNG " + path);
        }
    }
}
