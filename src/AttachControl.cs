/*
 * Shows an attachment field of a feature form as a row: the field name on the left and, on the
 * right, a box that lists the field's documents and lets the user add photos from the camera or
 * the photo library. The constructor parses the field's JSON value into server items, appends
 * files still pending from earlier edits, and renders the box. Every later change to the shared
 * m_pics list is followed by updateAttachmentsBox, which rebuilds the box from scratch. GetEdits
 * reports items that carry a local file back as "{+}"-prefixed edits, and Cancel deletes the files
 * added in this session. AttachedItem holds one document and works out its display name and
 * thumbnail path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Connectivity;
using Plugin.Media.Abstractions;

namespace NorvoRo
{
    /// <summary>
    /// Exposes GetEdits, Cancel, Close and the modified and read-only state through iFormControl
    /// for one attachment field.
    /// </summary>
    class AttachControl : iFormControl
    {
        private FieldDef    m_fld;
        private FeatureForm m_form;
        private bool        m_readOnly;
        private StackLayout m_parent;
        private StackLayout m_row;
        /// <summary>
        /// When false, the box shows a single "N Attachments" button. It becomes true when that
        /// button is tapped or a new file is added, and each item is then drawn with its thumbnail
        /// and name.
        /// </summary>
        private bool        m_expanded;
        /// <summary>
        /// Server items come first, in JSON order, followed by pending files from edits and then by
        /// files added in this session.
        /// </summary>
        private ArrayList   m_pics; // array of AttachedItem
        private StackLayout m_box;
        /// <summary>
        /// Set only when a photo is picked or taken; IsModified reports it.
        /// </summary>
        private bool        m_modified;
        /// <summary>
        /// Recreated by addCameraBtns on each rebuild, so showMessage writes to the label currently
        /// on screen.
        /// </summary>
        private Label       m_messageLabel;
        private Button      m_attBtn;
        private Button      m_takePicBtn;
        private Button      m_pickFileBtn; 

        /// <summary>
        /// Detaches the button handlers and drops the form, field and parent references; m_pics and
        /// the box are left as they are.
        /// </summary>
        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_parent = null;
            if (m_attBtn != null)
            {
                m_attBtn.Clicked -= ShowAttachmentsButton_Clicked;
            }
            if (m_takePicBtn != null)
            {
                m_takePicBtn.Clicked -= TakePicClicked;
                m_takePicBtn = null;
            }
            if (m_pickFileBtn != null)
            {
                m_pickFileBtn.Clicked -= SelectPicClicked;
                m_pickFileBtn = null;
            }
        }

        /// <summary>
        /// Order matters here: m_box and m_pics must both be assigned before updateAttachmentsBox
        /// runs. The row is added to the parent last, once it is fully built.
        /// </summary>
        public AttachControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, bool isReadOnly, List<FormEdit> edits) // edits may have previous pic additions/deletions
        {
            m_fld = fld;
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;
            m_expanded = false;
            m_modified = false;

            // build a row
            StackLayout row = new StackLayout();
            row.Orientation = StackOrientation.Horizontal;
            row.HorizontalOptions = LayoutOptions.FillAndExpand;
            m_row = row;
            // column for category name
            Label col;
            col = new Label();
            // A fixed width keeps the name column the same size whatever the length of the name.
            col.WidthRequest = 125;
            col.MinimumWidthRequest = 125;
            col.Text = fld.name;
            col.HorizontalTextAlignment = TextAlignment.Center;
            col.VerticalOptions = LayoutOptions.FillAndExpand;
            col.TextColor = Color.Black;
            col.FontAttributes = FontAttributes.Bold;
            col.BackgroundColor = Color.LightGray;
            row.Children.Add(col);

            StackLayout box = new StackLayout();
            box.Orientation = StackOrientation.Vertical;
            box.HorizontalOptions = LayoutOptions.FillAndExpand;
            
            // parse the json bytes to determine file names on the server
            // json is an array of arrays of strings
            m_pics = parseAttachFieldValue(val);
            // Pending files from edits are appended after the server items, so files added in an
            // earlier, not yet applied pass show up again.
            addEdits(m_pics, edits, fld.name);

            m_box = box;
            updateAttachmentsBox();

            row.Children.Add(box);

            parent.Children.Add(row);
        }
        public void SetLockable(string val, bool initiallyLocked) { }
        
        /// <summary>
        /// Adds one edit per item that has a local file, using the "{+}" prefix that addEdits
        /// recognises, and returns whether any were added. Items restored from earlier edits also
        /// have a local file, so they are emitted again; lockedValue is always null.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            bool found = false;
            foreach (AttachedItem ai in m_pics)
            {
                if (! String.IsNullOrEmpty(ai.localFile))
                {
                    edits.Add(new FormEdit(m_fld.name, "{+}" + ai.localFile)); // this will trigger a serverd post of a new document
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Deletes from disk only the files marked isNewDoc, that is, photos picked or taken in
        /// this session. Items restored from edits keep their files.
        /// </summary>
        public void Cancel()
        {
            // remove digires pics from local file system
            foreach (AttachedItem pic in m_pics)
            {
                if (pic.isNewDoc)
                {
                    System.IO.File.Delete(pic.localFile);
                }
            }
        }

        /// <summary>
        /// Matches the field name ignoring case and takes the text after the three-character "{+}"
        /// prefix as the file path; for example "{+}a/b.jpg" yields "a/b.jpg". isNewDoc stays false
        /// for these items.
        /// </summary>
        private void addEdits(ArrayList pics, List<FormEdit> edits, string fldName)
        {
            if (edits != null)
            {
                foreach (FormEdit ed in edits)
                {
                    if (String.Compare(fldName, ed.fieldName, true) == 0 && ed.value.StartsWith("{+}")) // new file to attach
                    {
                        AttachedItem ai = new AttachedItem();
                        ai.localFile = ed.value.Substring(3);
                        pics.Add(ai);
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty input is treated as an empty JSON array, so the result is an empty list.
        /// </summary>
        private ArrayList parseAttachFieldValue(string val)
        {
            ArrayList pics = new ArrayList();
            if (String.IsNullOrEmpty(val))
            {
                val = "[]";
            }
            JsonSerializerSettings jset = new JsonSerializerSettings();
            jset.MissingMemberHandling = MissingMemberHandling.Ignore;
            // Each inner array gives one item: its first string is the document URL, and its
            // second string is the overlay URL when the inner array has exactly two. For example
            // [["a.jpg"],["b.jpg","b.png"],[]] gives two items, because the empty inner array is
            // skipped.
            string[][] a = (string[][])JsonConvert.DeserializeObject(val, typeof(string[][]), jset);
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].Length >= 1)
                {
                    AttachedItem pic = new AttachedItem();
                    pic.url = a[i][0];
                    if (a[i].Length == 2)
                    {
                       pic.overlayUrl = a[i][1];
                    }
                    pics.Add(pic);
                }
            }
            return pics;
        }
        /// <summary>
        /// Rebuilds the box in one of three states. With no items it shows the camera buttons, or
        /// nothing when read-only; when expanded it shows a thumbnail and name per item followed by
        /// the camera buttons; otherwise it shows a single count button. Each call creates fresh
        /// controls and handlers and replaces each item's ctrl, which the tap handlers search for.
        /// </summary>
        private void updateAttachmentsBox()
        {
            m_box.Children.Clear();
            if (m_pics.Count == 0)
            {
                if (m_readOnly)
                {
                    return;
                }
                addCameraBtns();
            }
            else if (m_expanded)
            {
                foreach (AttachedItem pic in m_pics)
                {
                    if (pic.localFile != null) // document is the file itself
                    {
                        MR.Gestures.Image imgCtrl = new MR.Gestures.Image();
                        string src = pic.getThumbName();
                        // getThumbName returns null for a local file that is not an image, so a
                        // generic document icon is shown instead.
                        if (src == null)
                        {
                            imgCtrl.Source = "document.png";
                        }
                        else
                        {
                            imgCtrl.Source = ImageSource.FromFile(src);
                        }
                        imgCtrl.HeightRequest = 120;
                        imgCtrl.WidthRequest = 125;
                        imgCtrl.Aspect = Aspect.Fill;
                        imgCtrl.HorizontalOptions = LayoutOptions.Center;
                        pic.ctrl = imgCtrl;
                        imgCtrl.Tapped += LocalImgTapped;
                        m_box.Children.Add(imgCtrl);
                        Label lbl = new Label();
                        lbl.HorizontalTextAlignment = TextAlignment.Center;
                        lbl.HorizontalOptions = LayoutOptions.Center;
                        lbl.Text = pic.getShortName();
                        lbl.Margin = new Thickness(0, 0, 0, 20);
                        m_box.Children.Add(lbl);
                    }
                    else
                    {
                        MR.Gestures.Image imgCtrl = new MR.Gestures.Image();
                        string thumbName = pic.getThumbName();
                        // The thumbnail is loaded from the server only when connectivity is
                        // reported, with thumbName resolved against the server domain by
                        // getFullServerDocPath.
                        if (CrossConnectivity.Current.IsConnected)
                        {
                            imgCtrl.Source = ImageSource.FromUri(new Uri(getFullServerDocPath(thumbName)));
                        }
                        else
                        {
                            imgCtrl.Source = "document.png"; // point to a bitmap that means we are not connected to the server, so you can't see the real thumbnail
                        }
                        imgCtrl.HeightRequest = 125;
                        imgCtrl.WidthRequest = 125;
                        imgCtrl.Aspect = Aspect.AspectFill;
                        imgCtrl.HorizontalOptions = LayoutOptions.Center;
                        pic.ctrl = imgCtrl;
                        imgCtrl.Tapped += ServerImgTapped;
                        m_box.Children.Add(imgCtrl);
                        Label lbl = new Label();
                        lbl.HorizontalTextAlignment = TextAlignment.Center;
                        lbl.HorizontalOptions = LayoutOptions.Center;
                        lbl.Text = pic.getShortName();
                        lbl.Margin = new Thickness(0,0,0,20);
                        m_box.Children.Add(lbl);
                    }
                }
                addCameraBtns();
            }
            else
            {
                // Collapsed state: a button labelled with the item count, for example "3
                // Attachments"; tapping it expands the box.
                Button btn = new Button();
                btn.Text = m_pics.Count.ToString() + " Attachments";
                btn.HorizontalOptions = LayoutOptions.Center;
                btn.Clicked += ShowAttachmentsButton_Clicked;
                m_attBtn = btn;

                m_box.Children.Add(btn);
            }
        }
        /// <summary>
        /// Finds the item whose stored control is the tapped image and opens the full server URL of
        /// the document itself, not of its thumbnail. A sender matching no item does nothing.
        /// </summary>
        void ServerImgTapped(object sender, MR.Gestures.TapEventArgs e)
        {
            MR.Gestures.Image imgCtrl = (MR.Gestures.Image)sender;
            foreach (AttachedItem pic in m_pics)
            {
                if (pic.ctrl == imgCtrl)
                {
                    Device.OpenUri(new Uri(getFullServerDocPath(pic.url)));
                    return;
                }
            }
        }
        /// <summary>
        /// Uses the same lookup as ServerImgTapped but hands the local file path to the platform
        /// service to open.
        /// </summary>
        void LocalImgTapped(object sender, MR.Gestures.TapEventArgs e)
        {
            MR.Gestures.Image imgCtrl = (MR.Gestures.Image)sender;
            foreach (AttachedItem pic in m_pics)
            {
                if (pic.ctrl == imgCtrl)
                {
                    openLocalDoc(pic.localFile);
                    return;
                }
            }
        }

        private void openLocalDoc(string fullPath)
        {
            DependencyService.Get<iMiscInfo>().OpenLocalDoc(fullPath);
        }

        void ShowAttachmentsButton_Clicked(object sender, EventArgs e)
        {
            m_expanded = true;
            updateAttachmentsBox();
        }
        /// <summary>
        /// Resolves shortName against dmApi.m_domain by standard URI rules. A relative name
        /// replaces the last path segment of the base unless the base ends with a slash, and an
        /// absolute URL in shortName comes back as is.
        /// </summary>
        public string getFullServerDocPath(string shortName)
        {
            Uri uri = new Uri(new Uri(dmApi.m_domain), shortName);
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Each call replaces the stored label and buttons with new controls, so showMessage and
        /// Close act on the ones from the latest rebuild.
        /// </summary>
        public void addCameraBtns() // also adds the message label
        {
            Label msgCtrl = new Label();
            msgCtrl.Text = "";
            msgCtrl.TextColor = Color.Red;
            msgCtrl.HorizontalOptions = LayoutOptions.Center;
            m_messageLabel = msgCtrl;
            m_box.Children.Add(msgCtrl);
            
            StackLayout row = new StackLayout();
            row.HorizontalOptions = LayoutOptions.Start;
            row.Orientation = StackOrientation.Horizontal;
            m_takePicBtn = new Button();
            m_takePicBtn.Text = "Take Pic";
            m_takePicBtn.Clicked += TakePicClicked;
            row.Children.Add(m_takePicBtn);

            m_pickFileBtn = new Button();
            m_pickFileBtn.Text = "Add File";
            m_pickFileBtn.Clicked += SelectPicClicked;
            row.Children.Add(m_pickFileBtn);

            m_box.Children.Add(row);
        }
        /// <summary>
        /// Ignored when no label exists yet or the label is hidden.
        /// </summary>
        private void showMessage(string mes)
        {
            if (m_messageLabel != null && m_messageLabel.IsVisible)
            {
                m_messageLabel.Text = mes;
            }
        }
        /// <summary>
        /// Checks free space, confirms the device can pick photos, then disables Apply while the
        /// picker is open. The picked file is renamed with a time suffix and added as a new
        /// document, after which the box is expanded and Apply is shown.
        /// </summary>
        async void SelectPicClicked(object sender, EventArgs e)
        {
            DriveSpace drv = await DependencyService.Get<iMiscInfo>().GetExternalSpace();
            // The warning does not stop the pick. The number of available bytes is shown in whole
            // megabytes by integer division: 40,000,000 / 1,048,576 gives 38.
            if (drv.available < 50000000) // ~50Mb
            {
                long avail = drv.available / 1048576;
                await MainPage.Current.DisplayAlert("WARNING", "You only have " + avail.ToString() + "Meg of storage available for pictures", "OK");
            }
            var camera = CrossMedia.Current;
            await camera.Initialize(); // ios has problem...

            if (!camera.IsPickPhotoSupported)
            {
                await MainPage.Current.DisplayAlert("Select Pic", "Ability to select a photo not supported on device", "OK");
                return;
            }


            m_form.enableApplyButton(false);
            showMessage("wait...");
            // The continuation runs on the UI context so the layout updates happen on the UI
            // thread. The Apply button is re-enabled even when the pick is cancelled, fails or
            // returns nothing; a failed pick shows its error.
            await camera.PickPhotoAsync().ContinueWith(t =>
            {
                m_form.enableApplyButton(true);
                showMessage("");
                // Task faults arrive wrapped in an AggregateException, so the inner exception
                // carries the readable message.
                if (t.IsFaulted) { showMessage(t.Exception.InnerException.Message); return; }
                if (!t.IsCanceled)
                {
                    MediaFile foto = t.Result;
                    // A null result means nothing was chosen, and the list and box stay unchanged.
                    if (foto == null)
                        return;
                    
                    AttachedItem pic = new AttachedItem();
                    pic.isNewDoc = true; // diferent from pics that came from server
                    pic.ctrl = null;
                    // The file is renamed so that picking the same photo again does not collide
                    // with the same name.
                    string newPath = addTimeSuffix(foto.Path);
                    // The file is moved, not copied, so only newPath exists afterwards, and that
                    // is the path Cancel deletes.
                    System.IO.File.Move(foto.Path, newPath);
                    pic.localFile = newPath;
                    m_pics.Add(pic);
                    m_modified = true;

                    m_expanded = true;
                    updateAttachmentsBox();
                    m_form.showApply();
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
           
        }

        /// <summary>
        /// Shows a path in an alert without awaiting it.
        /// </summary>
        void showPath(string title, string path)
        {
            MainPage.Current.DisplayAlert(title, path, "OK");
        }

        /// <summary>
        /// Inserts the time to the millisecond before the extension. For example, "a/b.jpg" at
        /// 2024-03-05 14:07:09.437 becomes "a/b_20240305140709437.jpg".
        /// </summary>
        private string addTimeSuffix(string fileName)
        {
            // Path.GetExtension includes the dot and is empty when the name has no extension; in
            // that case the suffix is simply appended to the end.
            string ext = Path.GetExtension(fileName);
            return fileName.Substring(0, fileName.Length - ext.Length) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ext;
        }

        /// <summary>
        /// Runs the same space check as SelectPicClicked, then takes a medium-size photo named
        /// after the current second. On success the path is queued on the form's layer and added to
        /// m_pics as a new document; a null result just clears the message and re-enables Apply.
        /// </summary>
        async void TakePicClicked(object sender, EventArgs e)
        {
            DriveSpace drv = await DependencyService.Get<iMiscInfo>().GetExternalSpace();
            if (drv.available < 50000000) // ~50Mb
            {
                long avail = drv.available / 1048576;
                await MainPage.Current.DisplayAlert("WARNING", "You only have " + avail.ToString() + "Meg of storage available for pictures", "OK");
            }
            var camera = CrossMedia.Current;
            await camera.Initialize(); // ios has problem...

            // Camera presence is checked before photo support. Either failure alerts and returns
            // before Apply is disabled, so the button is untouched on these paths.
            if (!camera.IsCameraAvailable)
            {
                await MainPage.Current.DisplayAlert("Take Pic", "Camera is not available", "OK");
                return;
            }

            if (!camera.IsTakePhotoSupported)
            {
                await MainPage.Current.DisplayAlert("Take Pic", "Ability to take photo not supported on device", "OK");
                return;
            }


            m_form.enableApplyButton(false);
            showMessage("wait...");
            var foto = await camera.TakePhotoAsync(new StoreCameraMediaOptions()
            {
                Name = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg",
                PhotoSize = PhotoSize.Medium,
            });

            if (foto == null)
            {
                showMessage("");
                m_form.enableApplyButton(true);
                return;
            }

            // Unlike a picked file, the taken photo keeps its own path and is also queued on
            // m_form.m_layer.
            m_form.m_layer.queNewPic(foto.Path);
            showMessage("");
            m_form.enableApplyButton(true);
            m_form.showApply();
            AttachedItem pic = new AttachedItem();
            pic.isNewDoc = true;
            pic.ctrl = null;
            pic.localFile = foto.Path;

            m_pics.Add(pic);
            m_modified = true;

            m_expanded = true;
            updateAttachmentsBox();
            m_form.showApply();
        }
        public FieldDef GetFieldDef()
        {
            return m_fld;
        }

        public string GetName()
        {
            return m_fld.name;
        }

        public string GetValue()
        {
            throw new NotImplementedException();
        }

        public bool IsModified()
        {
            return m_modified;
        }

        public bool IsReadonly()
        {
            return m_readOnly;
        }

        public void PresetValue(string val)
        {
        }
   }

    /// <summary>
    /// An item is either a server document (url, with an optional overlayUrl) or a local file
    /// awaiting upload; the methods below tell the two apart by whether localFile is null.
    /// </summary>
    public class AttachedItem // either filled with a server generated doc, or the Android local device camera
    {
        public string localFile;  // full path
        public string url;        // may be like servicesNext/getDocument.ashx?mId=...&rId=...&n=photo.jpg
        public string overlayUrl; 
        /// <summary>
        /// The image control last drawn for this item; the tap handlers compare the sender against
        /// it.
        /// </summary>
        public object ctrl; // an image
        /// <summary>
        /// True only for files picked or taken in this session; Cancel deletes those files.
        /// </summary>
        public bool isNewDoc;

        /// <summary>
        /// Local items use the file name. Server items use the text after the first "&amp;n=", for
        /// example "x.ashx?id=1&amp;n=p.jpg" gives "p.jpg", or the whole url when there is none.
        /// </summary>
        public string getShortName()
        {
            if (localFile != null)
            {
                return System.IO.Path.GetFileName(localFile);
            }
            else
            {
                int i = url.IndexOf("&n=");
                if ( i > 0 ) 
                {
                    return url.Substring(i + 3);
                }
                else
                {
                    return url;
                }
            }
        }
        public string getThumbName() // path to the file serving as the thumbnail or whole doc
        {
            // A local image is its own thumbnail, and any other local file gives null, which the
            // caller replaces with an icon. For server items only image URLs containing ".ashx"
            // get a thumbnail, url plus ".thumb.jpg", so "g.ashx?n=a.jpg" becomes
            // "g.ashx?n=a.jpg.thumb.jpg". Anything else, including a null url and maps.google
            // URLs, gets the document icon path.
            if (localFile != null)
            {
                if (isImage(localFile))
                {
                    return localFile;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                if (url == null)
                {
                    return "img/document.png";
                }
                else if (url.IndexOf("maps.google") >= 0) // not supported
                {
                    return "img/document.png";
                }
                else if (isImage(url) && url.IndexOf(".ashx") > 0)
                {
                    return url + ".thumb.jpg";
                }
                else 
                {
                    return "img/document.png";
                }
            }
        }

        /// <summary>
        /// Lower-cases the name, then compares where each extension first occurs with where it
        /// would sit at the end. For example "Photo.JPG" becomes "photo.jpg", where ".jpg" is at 5,
        /// equal to 9 - 4, so it counts as an image.
        /// </summary>
        public static bool isImage(string documentName)
        {
            string str = documentName.ToLower();
            if (str.IndexOf(".jpg") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".jpe") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".tif") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".png") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".bmp") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".gif") == (str.Length - 4))
            {
                return true;
            }
            if (str.IndexOf(".jpeg") == (str.Length - 5))
            {
                return true;
            }
            if (str.IndexOf(".tiff") == (str.Length - 5))
            {
                return true;
            }
            return false;
        }
    }
}
