/*
 * Builds two full-screen Xamarin.Forms screens: one listing maps stored on the device, and one
 * listing the user's online maps for download. ShowForm builds each row as a tappable frame with a
 * sync image and a settings image beside it. Each tap handler finds its map id by walking back
 * through the row's child views to the "#" label, so the order in which children are added
 * matters. The "Download New Map" button opens selectOnlineMap, which shows an empty form that
 * getOnlineMaps then fills from the server, graying maps already held offline. Every network
 * action creates its own dmApi and opens it with the user and password from
 * mainPage.m_deviceSettings.
 */
using System;
using System.Collections;

using Xamarin.Forms;
using System.Threading.Tasks;

namespace NorvoRo
{
    public class DriveSpace
    {
        public Int64 total = 0;
        public Int64 used = 0;
        public Int64 available = 0;
    }

    /// <summary>
    /// Keeps no state of its own: each call builds fresh views and hands them to MainPage, so the
    /// screens only hold the data read when they were built.
    /// </summary>
    public class MapListForm
    {
        /// <summary>
        /// Lists the offline maps and passes backForm to ShowFullScreenForm as the screen to return
        /// to.
        /// </summary>
        public void ShowForm(MainPage mainPage, FormNames backForm)
        {
            // The same list fills the rows, gives the empty-case count and is later passed to
            // selectOnlineMap, where it is iterated as Map items in an ArrayList.
            var maps = Map.GetMapList();

            var form = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 8,
                Padding = 8,
                BackgroundColor = Color.FromHex("BFA68F"),
            };

            var lbl0 = new Label { Text = "These maps have been downloaded to your device and are ready for use offline.", HorizontalOptions = LayoutOptions.FillAndExpand };
            form.Children.Add(lbl0);

            foreach (Map map in maps)     
            {
                // The tree per map is row[frame1[mapDetails[nameRow[icon, name, "#mid"], "Open
                // Map"]], syncBtn, setupBtn]. The handlers below index into this tree by position.
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 5,
                    Margin = new Thickness(10,0),
                    Padding = new Thickness(5),

                };

                var frame1 = new MR.Gestures.Frame
                {
                    BackgroundColor = Color.White,
                    BorderColor = Color.Black,
                    CornerRadius = 4,
                    Padding = new Thickness(4),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0,0,0,2)
                };
                row.Children.Add(frame1);

                // Reads the id back from the view tree rather than from the loop variable: the
                // last child of nameRow is the "#" label, and Substring(1) drops the '#', so "#42"
                // becomes "42" and then 42.
                frame1.Tapped += (s, o) =>
                {
                    var frame = s as MR.Gestures.Frame;
                    var details = frame.Content as StackLayout;
                    var nr = details.Children[0] as StackLayout;
                    var ml = nr.Children[nr.Children.Count - 1] as Label;
                    int mid = Tools.atoi(ml.Text.Substring(1));
                    // The menu form is closed before the map is opened.
                    mainPage.CloseMenuForm();
                    mainPage.OpenMap(mid);
                };


                var mapDetails = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 0
                };

                frame1.Content = mapDetails;


                var nameRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                mapDetails.Children.Add(nameRow);

                var map_icon = new Image
                {
                    Source = "mapIcon.png",
                    HorizontalOptions = LayoutOptions.Center,
                };

                nameRow.Children.Add(map_icon);


                var lbl1 = new Label { Text = " " + map.map.name, TextColor=Color.Black, HorizontalOptions = LayoutOptions.Center};
                nameRow.Children.Add(lbl1);

                // This label must stay the last child of nameRow and keep its one-character "#"
                // prefix, because all three tap handlers in this method parse the id from it that
                // way.
                var lblId = new Label { Text = "#" + map.map.mid, TextColor = Color.Gray, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), HorizontalOptions = LayoutOptions.End };
                nameRow.Children.Add(lblId);


                var lblLoad = new Label { Text = "Open Map", FontSize = 8, TextColor = Color.Gray, Margin = new Thickness(0,4,0,0), HorizontalOptions = LayoutOptions.Center, };
                mapDetails.Children.Add(lblLoad);

                var syncBtn = new MR.Gestures.Image
                {
                    HorizontalOptions = LayoutOptions.End,
                };
                // The icon reflects whether edits were pending when the list was built. After
                // that, only a sync that leaves no edits pending changes it.
                if (map.areMapEditsPending()) syncBtn.Source = "btnSyncUp.png";
                else syncBtn.Source = "btnSync.png";
                row.Children.Add(syncBtn);



                // Syncs in two steps: it uploads local edits, then downloads the map and layers
                // again. Each step appends its own status label under the map's details, and every
                // tap adds new ones.
                syncBtn.Tapped += async (s, o) =>
                {
                    var img = s as MR.Gestures.Image;
                    // The sender's parent is the row because syncBtn was added straight to it.
                    // Children[0] of the row is frame1, whose content leads to the "#" label.
                    var rw = img.Parent as StackLayout;
                    var fr = rw.Children[0] as MR.Gestures.Frame;
                    var ms = fr.Content as StackLayout;
                    var nr = ms.Children[0] as StackLayout;
                    var ml = nr.Children[nr.Children.Count - 1] as Label;
                    int mid = Tools.atoi(ml.Text.Substring(1));



                    var dm = new dmApi();
                    var lblUp = new Label { Text = "Checking for local changes...", HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.Center, BackgroundColor = Color.White, Margin = new Thickness(0, 4, 0, 0), TextColor=Color.FromHex("35B200") };
                    ms.Children.Add(lblUp);
                    lblUp.Text = "Connecting...";
                    // The icon only returns to the plain sync image after a successful connection
                    // and an upload that left no edits pending.
                    if (await dm.Open(mainPage.m_deviceSettings.user, mainPage.m_deviceSettings.pwd))
                    {
                        await dm.UploadLayers(mid, lblUp, mainPage.m_deviceSettings.did);
                        // If loadFromFile returns null, the ?. gives null, which is not equal to
                        // false, so the icon is left as it was.
                        if (Map.loadFromFile(mid, false)?.areMapEditsPending() == false) img.Source = "btnSync.png";
                    }
                    else
                    {
                        // On a failed connection the error stays in the status label and the
                        // download step is skipped. The 2-second delay only holds the handler
                        // before it returns.
                        lblUp.Text = dm.LastError;
                        await Task.Delay(2000);
                        return;
                    }

                    var lblDown = new Label { Text = "Checking for updates...", HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.Center, BackgroundColor = Color.White, TextColor = Color.FromHex("CC00B0") };
                    ms.Children.Add(lblDown);
                    // The download step opens a connection of its own. If this Open fails, nothing
                    // is shown and control goes on to the reopen check below.
                    if (await dm.Open(mainPage.m_deviceSettings.user, mainPage.m_deviceSettings.pwd))
                    {
                        var m = await dm.DownloadMapAndLayers(mid, lblDown);
                    }

                    // Only reopens the map if it is the one shown now, so the view picks up the
                    // downloaded data. The null check comes first so that a missing current map is
                    // not dereferenced.
                    if ((mainPage.m_map != null) && (mainPage.m_map.map.mid == mid))
                    {
                        mainPage.OpenMap(mid);
                    }
                };


                var setupBtn = new MR.Gestures.Image
                {
                    Source = "btnSettings2.png",
                    HorizontalOptions = LayoutOptions.End,
                };
                row.Children.Add(setupBtn);
                // Each tap appends another "Delete Map #id" link under the map's details. Nothing
                // is deleted until the link is tapped and confirmed.
                setupBtn.Tapped += async (s, o) =>
                {
                    var img = s as MR.Gestures.Image;
                    var rw = img.Parent as StackLayout;
                    var fr = rw.Children[0] as MR.Gestures.Frame;
                    var ms = fr.Content as StackLayout;
                    var nr = ms.Children[0] as StackLayout;
                    var ml = nr.Children[nr.Children.Count - 1] as Label;
                    int mid = Tools.atoi(ml.Text.Substring(1));

                    // The prefix "Delete Map #" is exactly 12 characters long. The link's handler
                    // relies on that length to cut the id out of the text.
                    var lblDel = new MR.Gestures.Label { Text = "Delete Map #" + mid, HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.Center, BackgroundColor = Color.LightGray, Margin = new Thickness(0, 4, 0, 0), TextColor = Color.Blue, TextDecorations = TextDecorations.Underline };
                    lblDel.Tapped += async (sender, ev) =>
                    {
                        var l = sender as MR.Gestures.Label;
                        // Skips the 12-character prefix, so "Delete Map #42" yields "42". This
                        // overwrites the captured mid with the parsed value.
                        string s0 = l.Text.Substring(12);
                        mid = Tools.atoi(s0);

                        // The loaded map is used only to show its name in the confirmation prompt.
                        Map m = Map.loadFromFile(mid, true);

                        // The alert is shown through the static MainPage.Current rather than the
                        // mainPage parameter.
                        bool yes = await MainPage.Current.DisplayAlert("Confirm Delete", "Are you sure you want to delete map '" + m.map.name + "' , its layers, and any offline edits not yet uploaded?", "Yes", "No");
                        if (yes)
                        {
                            // After the map is deleted, the menu is closed and the list is rebuilt
                            // through DoMapList, so the deleted row does not remain on screen.
                            mainPage.DeleteMap(mid);
                            mainPage.CloseMenuForm();
                            mainPage.DoMapList(FormNames.None);
                        }

                    };
                    ms.Children.Add(lblDel);
                };

                form.Children.Add(row);

            }



            // With no offline maps, a "(none)" line is shown. The download button below is still
            // added.
            if (maps.Count == 0)        //empty
            {
                var lbl1 = new Label { Text = "   (none)", HorizontalOptions = LayoutOptions.Start };
                form.Children.Add(lbl1);
            }

            var btn = new Button { Text = "Download New Map", HorizontalOptions = LayoutOptions.Center, Padding = 10, };
            // Passes the snapshot of offline maps taken when this screen was built, and
            // FormNames.MapList as the back target for the download screen.
            btn.Clicked += (s, e) =>
            {
                selectOnlineMap(mainPage, maps, FormNames.MapList);
            };
            form.Children.Add(btn);

            mainPage.ShowFullScreenForm("Offline Maps", null, form, backForm);



        }

        /// <summary>
        /// Shows the form first and then starts filling it. Because getOnlineMaps is async void,
        /// this method returns before the server answers.
        /// </summary>
        public void selectOnlineMap(MainPage mainPage, ArrayList offlineMaps,  FormNames backForm)
        {

            var form = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = 8,
                BackgroundColor = Color.FromHex("BFA68F"),
            };

            mainPage.ShowFullScreenForm("Download A Map", null, form, backForm);
            getOnlineMaps(mainPage, form, offlineMaps);
        }


        /// <summary>
        /// Fills the list once the server replies. Until then the placeholder label shows the
        /// connection state, and on failure it shows dm.LastError instead.
        /// </summary>
        async void getOnlineMaps(MainPage mainPage, StackLayout list, ArrayList offlineMaps)
        {
            var placeholder = new Label { Text = "connecting to server...", HeightRequest = 25, HorizontalOptions = LayoutOptions.Start };
            list.Children.Add(placeholder);

            var dm = new dmApi();


            // arr is only assigned when Open succeeds; every other path returns before arr is
            // read.
            MapRecord[] arr;

            if (await dm.Open(mainPage.m_deviceSettings.user, mainPage.m_deviceSettings.pwd))
                arr = await dm.GetMyMaps();
            else
            {
                placeholder.Text = dm.LastError;
                return;
            }

            // A null result from GetMyMaps counts as failure and shows LastError. An empty array
            // is not a failure: it gives just the heading and no rows.
            if (arr == null)
            {
                placeholder.Text = dm.LastError;
                return;
            }

            // The placeholder is removed only on success, so the error text stays visible on the
            // failure paths above.
            list.Children.Remove(placeholder);

            var lbl = new Label { Text = "My Online Maps", FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Start, } ;

            list.Children.Add(lbl);

            var backgroundColor = Color.FromHex("BFA68F");
            var grayColor = Color.FromHex("AAAAAA");

            // For each online map, the offline list is scanned linearly by mid, which costs one
            // pass per online map.
            for (int i = 0; i < arr.Length; i++)
            {
                bool alreadyDownloaded = false;
                foreach (Map map in offlineMaps)        // was this map already downloaded?
                {
                    if (map.map.mid == arr[i].mid)
                    {
                        alreadyDownloaded = true;
                        break;
                    }
                }

                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = backgroundColor,
                    Margin = new Thickness(0, 5, 0, 0),
                    Spacing = 5,
                    Padding = new Thickness(5),

                };


                // The gray background does more than show the state: the tap handler compares
                // against grayColor to ignore maps that are already downloaded.
                var frame1 = new MR.Gestures.Frame
                {
                    BackgroundColor = alreadyDownloaded ? grayColor : Color.FromHex("BBBBDD"),
                    BorderColor = Color.Black,
                    CornerRadius = 4,
                    Padding = new Thickness(4),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                row.Children.Add(frame1);

                var mapDetails = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 0
                };

                frame1.Content = mapDetails;


                var nameRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                mapDetails.Children.Add(nameRow);

                var map_icon = new Image
                {
                    Source = "mapIcon.png",
                    HorizontalOptions = LayoutOptions.Center,
                };

                nameRow.Children.Add(map_icon);

                var lbl1 = new Label { Text = " " + arr[i].name,  TextColor = Color.Black, HorizontalOptions = LayoutOptions.Center };
                nameRow.Children.Add(lbl1);

                var lblId = new Label { Text = "#" + arr[i].mid, TextColor = Color.Gray, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), HorizontalOptions = LayoutOptions.End };
                nameRow.Children.Add(lblId);

                var lblDown = new Label { Text = "Download Map", FontSize = 8, TextColor = Color.Gray, Margin = new Thickness(0,4,0,0), HorizontalOptions = LayoutOptions.Center, };
                mapDetails.Children.Add(lblDown);



                // Downloads the tapped map, caches the tiles for a view of it, then goes back once
                // the caching has finished.
                frame1.Tapped += async (s, e) =>
                {
                    var frame = s as MR.Gestures.Frame;
                    // The gray background is the only "already downloaded" flag, so changing
                    // grayColor or this comparison changes which rows react to a tap.
                    if (frame.BackgroundColor ==grayColor) return;
                    var rw = frame.Parent as StackLayout;

                    var details = frame.Content as StackLayout;
                    var nr = details.Children[0] as StackLayout;
                    var ml = nr.Children[nr.Children.Count - 1] as Label;
                    int mid = Tools.atoi(ml.Text.Substring(1));

                    var progress = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.White, Margin = new Thickness(0, 4, 0, 0), HorizontalTextAlignment = TextAlignment.Center, TextColor = Color.FromHex("CC00B0") };
                    // The label starts at "(0%)" and is handed to DownloadMapAndLayers and
                    // CacheView, which write their status into it.
                    progress.Text = "  Downloading #" + mid + "... (0%)";
                    details.Children.Add(progress);

                    // Each download uses a connection object of its own.
                    var dm = new dmApi();

                    if (await dm.Open(mainPage.m_deviceSettings.user, mainPage.m_deviceSettings.pwd))
                    {
                        var map = await dm.DownloadMapAndLayers(mid, progress);

                        // A null map ends the handler after a 2-second pause, leaving whatever the
                        // download wrote in the progress label.
                        if (map == null)
                        {
                            await Task.Delay(2000);
                            return;
                        }

                        LatLonBox bounds; double zoom;
                        MapView.CalculateApproxMapBounds(map, mainPage.GetCanvasSize(), out bounds, out zoom);
                        bounds.ApplyMinWidth(0.1);
                        bounds.ApplyMinWidth(0.1);

                        MapView mapView = new MapView(100);
                        SkiaSharp.SKSize canvasSize = mainPage.GetCanvasSize();
                        // The canvas size is truncated to whole pixels by the int casts, so a
                        // width of 1079.6 becomes 1079.
                        mapView.SetDeviceSize((int)canvasSize.Width, (int)canvasSize.Height);
                        // The view is centered on the map record's own lat, lon and zoom.
                        mapView.SetView(map.map.lat, map.map.lon, map.map.zoom);
                        // The caching is awaited, so "Download complete" and GoBack only happen
                        // after it finishes.
                        await mainPage.m_mtc.CacheView(mapView, progress);

                        progress.Text = "Download complete";
                        mainPage.GoBack();


                    }
                    else
                    {
                        // A failed connection leaves its error in the progress label with no delay
                        // or retry, and the row stays tappable.
                        progress.Text = dm.LastError;
                    }


                };

                list.Children.Add(row);

            }

        }


    }
}
