/*
 * Builds and runs an attribute editing form for one map feature of a layer. The constructor walks
 * the layer's sorted field definitions and creates one iFormControl per field, which can be a
 * text, pick, log, attachment, computed length/area or hidden control. It stacks them in a
 * vertical layout placed into the given scroll view and puts a title, a close button and an apply
 * button in the header. Applying collects FormEdits from every control and passes them to one of
 * three layer apply methods. Apply, cancel and close send an "Exit" message when a caller id is
 * set, then tear the form down, so an instance is not reused after closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.ComponentModel;
using System.Threading;

namespace NorvoRo
{
    public class FeatureForm
    {
        /// <summary>
        /// Shared background for read-only value cells; LengthControl, AreaControl and read-only
        /// TextControls use it.
        /// </summary>
        public static Color roColor = Color.FromRgb(240, 240, 240);  // readonly color
        /// <summary>
        /// Public so controls can reach the page (TextControl reads GetFtrFormWidth through it);
        /// nulled when the form closes.
        /// </summary>
        public MainPage m_mainPage;      // parent window


        MR.Gestures.Image m_applyBtn;        // image button for ApplyEdits
        MR.Gestures.Image m_closeBtn;        // image button for closing 
        private String btnType = "none";

        /// <summary>
        /// Becomes true only at the end of the constructor; apply and close set it false, and
        /// CloseForm and isNewFtr check it.
        /// </summary>
        bool m_isOpen;           // true if form is still open

        /// <summary>
        /// One slot per entry of layer.m_sortedFields, at the same index; if construction fails it
        /// is compacted to the controls actually built.
        /// </summary>
        iFormControl[] m_ctrls;  // list of editor controls
        StackLayout m_ftrForm;   // main form used for each formmgr

        public Layer m_layer;  // layer associated with this feature
        /// <summary>
        /// A negative fid on a feature that is not new selects the re-edit path in apply, and is
        /// passed to GetEdits as isReEdit and to LogControl.
        /// </summary>
        private int m_fid;     // fid of feature associated with this feature, -1 if new ftr
        private bool m_newFtr; // true if adding a new feature
        private Ent m_E;      // the Feature being edited
        /// <summary>
        /// Set by apply before it calls close, so close then skips cancelling the controls and
        /// sending the cancel message.
        /// </summary>
        private bool m_applyClicked; // true if Apply btn clicked
        /// <summary>
        /// When null, neither apply nor close sends the "Exit" message.
        /// </summary>
        public String m_callerId;      // id of the classs instantiating FeatureForm
        
        /// <summary>
        /// Static, so it counts constructions across all instances.
        /// </summary>
        public static int testCounter = 0;


        /// <summary>
        /// Expects non-null mainPage, layer and E: layer.lid is read at once and E goes to
        /// AddMarker and the CENTROID, LENGTH and AREA controls. initButtons runs after m_newFtr is
        /// set because that flag chooses between the add and apply buttons. The form layout is
        /// hidden here, and nothing in this constructor makes it visible again.
        /// </summary>
        public FeatureForm(MainPage mainPage, StackLayout form, StackLayout header, ScrollView body, Layer layer, FeatureRec F, Ent E, bool newFtr, string callerId)
        {
            btnType = "none";
            MainPage.log("FeatureForm construction start 123.  layer=" + layer.lid);
            m_isOpen = false;
            m_E = E;
            m_newFtr = newFtr;

            m_mainPage = mainPage;
            m_ftrForm = form;
            m_layer = layer;

            // A null record is logged and replaced by an empty FeatureRec so the build can
            // continue with an empty record.
            if (F == null) { MainPage.log("Error: F=null at FeatureForm"); F = new FeatureRec(); }
            m_fid = F.getFid();

            m_callerId = callerId;

            testCounter++;


            // create the buttons in the header
            initButtons(header, layer.m_readOnly, layer.name);

            string val;    // value of the field

            FieldDef fd = null;  // dflt value
            form.IsVisible = false;

            string latLonVals;
            bool locked;
            // get any edits that may have been made
            List<FormEdit> formEdits = m_layer.GetFormEdits(m_fid);

            // build up column of fields
            StackLayout S = new StackLayout() { Orientation = StackOrientation.Vertical };
            S.HorizontalOptions = LayoutOptions.FillAndExpand;
            // step and fi only record how far construction got, so the exception log can name the
            // failing stage and field index.
            int step = 0;
            int fi = -1;
            int defEditor = -1;
            MainPage.log("ff 4");
            try
            {
                step = 1;
                // Entries stay null for any field not reached if an exception is thrown; the catch
                // removes those nulls.
                m_ctrls = new iFormControl[layer.m_sortedFields.Count];
            for (int fidx = 0; fidx < layer.m_sortedFields.Count; fidx++) // create editor for each of the fields
                {
                    fi = fidx;
                    step = 2;
                fd = (FieldDef)layer.m_sortedFields[fidx];
                    // The field with physical order 0 gets a HiddenControl, which keeps its value
                    // but adds nothing to the layout.
                    if (fd.physicalOrder == 0)
                    { // hide the Name field
                        m_ctrls[fidx] = new HiddenControl(this, S, fd, F.getFieldText(fd.physicalOrder));
                        continue;
                    }
                    step = 3;
                val = F.getFieldText(fd.physicalOrder); // get current value of the feature
                    step = 4;
                switch (fd.type) // setup an editor for each field
                    {
                        case "TEXT":
                        case "NUMBER":
                        case "DATE":
                            step = 5;
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, layer.m_readOnly, formEdits);
                            // For a new feature with an empty value, getPreviousValue reports
                            // whether the field is locked and fills val. If it is not locked and
                            // the field has a default, the default wins, and a DATE default of
                            // "today" (any case) becomes the current local time. SetLockable then
                            // writes val into the editor and shows the lock button. Example: an
                            // unlocked field with default "Open" starts as "Open" with the lock
                            // button grey.
                            if(newFtr && string.IsNullOrEmpty(val))
                            {
                                locked = layer.getPreviousValue(fd.name, out val);
                                if (!locked)
                                {
                                    if (defEditor<0) { defEditor = fidx; }
                                }
                                if (!locked && !string.IsNullOrEmpty(fd.defaultValue))
                                {
                                    val = fd.defaultValue;
                                    if(string.Compare(val, "today", true)==0 && fd.type=="DATE")
                                    {
                                        val = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                                    }
                                }
                                m_ctrls[fidx].SetLockable(val, locked);
                            }
                            break;
                        case "EXPANDEDLINK":
                            step = 6;
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, layer.m_readOnly, formEdits);
                            break;
                        case "PICK":
                            step = 7;
                            // On a read-only layer a pick field is shown as a read-only
                            // TextControl with no edit list, so pending edits for it are not
                            // shown.
                            if (layer.m_readOnly) { m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null); break; } 
                            m_ctrls[fidx] = new PickControl(this, S, fd, val, formEdits);
                            // Same previous-value, lock and default handling as text fields,
                            // without the "today" substitution.
                            if (newFtr && string.IsNullOrEmpty(val))
                            {
                                
                                locked = layer.getPreviousValue(fd.name, out val);
                                if (!locked)
                                {
                                    if (defEditor < 0) { defEditor = fidx; }
                                }
                                if (!locked && !string.IsNullOrEmpty(fd.defaultValue))
                                {

                                    val = fd.defaultValue;
                                }
                                m_ctrls[fidx].SetLockable(val, locked);
                            }
                                break;
                        case "CREATEBY":
                            step = 8;
                            // PresetValue changes the editor text away from the initial value, so
                            // GetEdits reports the device user as an edit for the new feature.
                            if (newFtr) { m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null); m_ctrls[fidx].PresetValue(mainPage.m_deviceSettings.user); break; }
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null); break;
                        case "CREATEDATE":
                            step = 9;
                            // Same as CREATEBY, but presets the current local time in yyyy-MM-dd
                            // HH:mm form.
                            if (newFtr) { m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null); m_ctrls[fidx].PresetValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm")); break; }
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null); break;
                        case "CENTROID":
                            step = 10;
                            // The value is lat and lon with seven decimals, separated by a space;
                            // e.g. lat 12.5, lon -3.25 gives "12.5000000 -3.2500000". It is built
                            // from E, not from the stored field value.
                            LatLon pt = E.getRepresentativePoint();
                             latLonVals = pt.lat.ToString("0.0000000") + " " + pt.lon.ToString("0.0000000");
                             m_ctrls[fidx] = new TextControl(this, S, fd, latLonVals, true, null);
                            break;
                        case "LENGTH":
                            step = 11;
                            m_ctrls[fidx] = new LengthControl(this, S, fd, E);
                            break;
                        case "AREA":
                            step = 12;
                            m_ctrls[fidx] = new AreaControl(this, S, fd, E);
                            break;
                        case "EDITBY":
                        case "EDITDATE":
                            // Shown read-only; TextControl.GetEdits stamps these with the current
                            // user or time on apply even when nothing changed.
                            step = 13;
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null);
                            break;
                        case "CHILDREFS":
                        case "AUTOINC":
                            step = 14;
                            m_ctrls[fidx] = new TextControl(this, S, fd, val, true, null);
                            break;
                        case "LOG":
                            step = 15;
                            // Notes stay editable on a read-only layer when viewer notes are
                            // allowed; the last argument passes whether the fid is negative.
                            m_ctrls[fidx] = new LogControl(this, S, fd, val, (layer.m_readOnly && !layer.allowViewerNotes), formEdits, (m_fid<0));
                            break;
                        case "ATTACH":
                            step = 16;
                            // Attachments stay editable on a read-only layer when viewer documents
                            // are allowed.
                            m_ctrls[fidx] = new AttachControl(this, S, fd, val, (layer.m_readOnly && !layer.allowViewerDocs), formEdits);
                            break;
                        case "LOGSHEET":
                        case "SCADA":
                        case "EXPRESSION":
                        // These types and any unknown type keep their value in a HiddenControl and
                        // add no edits.
                        default:
                            step = 17;
                            m_ctrls[fidx] = new HiddenControl(this, S, fd, val);
                            break;

                    }
                    step = 20;
                }
                step = 21;
                // Cleared so an exception after the loop logs the field as "?" instead of the last
                // field built.
                fd = null;
                // Close removes this marker again with ClearMarker(m_E, true).
                m_mainPage.AddMarker(E, true);
                step = 22;
                // After an exception the catch shows the fields built so far, and the form is
                // still marked open.
                body.Content = S;
                step = 23;
            }
            catch (Exception ex)
            {
                // Falls back to "?" when no field was being processed or it has no name.
                string field = "?";
                if (fd!=null && !String.IsNullOrEmpty(fd.name)) { field = fd.name; }
                MainPage.log("FeatureForm Const Exception at step=" + step + ", fi="+fi+ ", fld="+field+", err=" + ex.Message);
                // apply and close walk only the controls that were built
                m_ctrls = (m_ctrls ?? new iFormControl[0]).Where(c => c != null).ToArray();
                body.Content = S;
            }
            // Reached after a failed build too, so a partly built form can still be applied or
            // closed.
            m_isOpen = true;
            MainPage.log("FeatureForm construction done");
        }

        /// <summary>
        /// True only while the form is open and was created for a new feature.
        /// </summary>
        public bool isNewFtr()
        {
            if (m_isOpen && m_newFtr) { return true; }
            return false;
        }
        /// <summary>
        /// Runs the same path as tapping apply, including closing the form at the end; it does not
        /// check m_isOpen.
        /// </summary>
        public void ApplyForm()   // for auto save during back btn
        {
            M_applyBtn_Tapped(null,null);
        }

        /// <summary>
        /// The open check makes a second call a no-op; apply clears m_isOpen first, so CloseForm
        /// after apply does nothing.
        /// </summary>
        public void CloseForm()
        {
            if (!m_isOpen) { return; }
            M_closeBtn_Tapped(null, null); 
        }


        /// <summary>
        /// Clears the header, then adds the title label, the close button and the apply button, in
        /// that order. For a new feature the apply button uses btnAdd.png and is visible at once.
        /// For an existing feature it uses btnApply.png and stays hidden until showApply is called
        /// after an edit.
        /// </summary>
        private void initButtons(StackLayout header, bool readOnly, string title)
        {

            header.Children.Clear();

           Label  lbl = new Label();
           lbl.TextColor = Xamarin.Forms.Color.LightGray;
            lbl.FontSize = Device.GetNamedSize(NamedSize.Large, lbl);
            lbl.HorizontalOptions = LayoutOptions.StartAndExpand;
            lbl.Text = title;
            header.Children.Add(lbl);
            
            // cancel button
            m_closeBtn = new MR.Gestures.Image();
            m_closeBtn.Tapped += M_closeBtn_Tapped;
            m_closeBtn.Source = "btnClose.png";
            m_closeBtn.HorizontalOptions = LayoutOptions.End;
            header.Children.Add(m_closeBtn);

            
            if (m_newFtr)
            {
                // apply button
                m_applyBtn = new MR.Gestures.Image();
                m_applyBtn.HorizontalOptions = LayoutOptions.End;
                m_applyBtn.Tapped += M_applyBtn_Tapped;
                m_applyBtn.Source = "btnAdd.png";
                header.Children.Add(m_applyBtn);
                m_applyBtn.IsVisible = true;
                btnType = "add";
            }
            else
            {
                // apply button
                m_applyBtn = new MR.Gestures.Image();
                m_applyBtn.HorizontalOptions = LayoutOptions.End;
                m_applyBtn.Tapped += M_applyBtn_Tapped;
                m_applyBtn.Source = "btnApply.png";
                m_applyBtn.IsVisible = false;
                header.Children.Add(m_applyBtn);
                
                btnType = "apply";

            }
        }



        /// <summary>
        /// Detaches the Tapped handlers so the images no longer call back into this form, and drops
        /// the image references.
        /// </summary>
        private void disposeButtons()
        {
            if (m_applyBtn != null)
            {
                m_applyBtn.Tapped -= M_applyBtn_Tapped;
                m_applyBtn.Source = null;
                m_applyBtn = null;
            }
            if (m_closeBtn != null)
            {
                m_closeBtn.Tapped -= M_closeBtn_Tapped;
                m_closeBtn.Source = null;
                m_closeBtn = null;
            }

        }
        /// <summary>
        /// Needs initButtons to have run, since it uses m_applyBtn without a null check.
        /// </summary>
        public void enableApplyButton(bool enable)
        {
            m_applyBtn.IsEnabled = enable;
        }
        /// <summary>
        /// Called from TextControl when text changes; the null check covers calls after
        /// disposeButtons has cleared the button. It also re-enables a button that
        /// enableApplyButton disabled.
        /// </summary>
        public void showApply()
        {
            if (m_applyBtn == null) { return; }
            m_applyBtn.IsVisible = true;
            if (!m_applyBtn.IsEnabled) { m_applyBtn.IsEnabled = true; }
        }
        /// <summary>
        /// Marks the form closed first, then asks every control for its edits in m_ctrls order. For
        /// a new feature, each control that has a field definition stores its lockedValue as that
        /// field's previous value, including null when the field is unlocked or unchanged. The next
        /// new feature's constructor reads these values back through getPreviousValue.
        /// </summary>
        private void M_applyBtn_Tapped(object sender, EventArgs e)
        {  // apply edits
            MainPage.log("FeatureForm apply btn tapped");
            m_isOpen = false;
            // build list of FieldEdits from all fields
            FieldDef fld;
            string lockedValue;
            List<FormEdit> edits = new List<FormEdit>();
            foreach (iFormControl control in m_ctrls)
            {
                control.GetEdits(edits, (m_fid < 0), m_newFtr, out lockedValue); // get any edits made
                if (m_newFtr)
                {
                    fld = control.GetFieldDef();
                    if (fld != null)
                    {
                        m_layer.setPreviousValue(fld.name, lockedValue);
                    }
                }
            }

            // New feature goes to ApplyNewFtrEdit; an existing entry with negative fid goes to
            // ApplyNewFtrReEdit; otherwise ApplyFormEdit with the real fid.
            if (m_newFtr)
            {
                m_layer.ApplyNewFtrEdit(edits, m_E);
            }
            else if (m_fid < 0)  // ReEdit
            {
                m_layer.ApplyNewFtrReEdit(m_fid, edits, m_E);
            }
            else
            {
                m_layer.ApplyFormEdit(m_fid, edits);
            }
            // Must be set before the close call below so close treats this as an applied exit.
            m_applyClicked = true;
            if (m_callerId != null)
            {
                // Sent before close, which nulls m_layer and m_E that the message carries.
                FtrFormMessage msg = new FtrFormMessage(m_newFtr, m_layer, m_E, m_callerId);
                MessagingCenter.Send<FeatureForm, FtrFormMessage>(this, "Exit", msg);
            }


            M_closeBtn_Tapped(null,null);

            MainPage.log("FeatureForm apply btn tap done");
        }
        /// <summary>
        /// When apply was not clicked, each control is cancelled and a message with only the layer
        /// and caller id is sent. In every case the form is hidden, the marker cleared, each
        /// control closed, the buttons disposed and the main references nulled. After this the
        /// instance cannot be used again.
        /// </summary>
        private void M_closeBtn_Tapped(object sender, EventArgs e)
        {   
            // close without applying edits
            if (!m_applyClicked)
            {
                foreach (iFormControl control in m_ctrls)
                {
                    control.Cancel();
                }
                if (m_callerId != null)
                {
                    FtrFormMessage msg = new FtrFormMessage(m_layer, m_callerId);
                    MessagingCenter.Send<FeatureForm, FtrFormMessage>(this, "Exit", msg);
                }

            }

            m_isOpen = false;
            m_ftrForm.IsVisible = false;
            m_mainPage.ClearMarker(m_E, true);
            foreach (iFormControl control in m_ctrls)
            {
                control.Close();
            }
            disposeButtons();
            m_E = null;
            m_mainPage = null;
            m_ftrForm = null;
            m_layer = null;
        }
    }

    // these controls may be used on multiple forms with different layouts
    public class LengthControl : iFormControl
    {
        private string m_initialVal;
        private FieldDef m_fld;
        public void Close()
        {
            m_fld = null;
        }
        /// <summary>
        /// A polyline ('P') gives its length and an area ('G') its perimeter; any other entity type
        /// shows 0. The factors are metre-to-unit factors, so the entity value is read as metres.
        /// Example: 1609.344 with units "mi" gives "1.000", and 100 with "ft" gives "328.1".
        /// fld.units must not be null because ToLower is called on it.
        /// </summary>
        public LengthControl(FeatureForm form, StackLayout parent, FieldDef fld, Ent E)
        {
            m_fld = fld;
            double len = 0;
            string valS = "";
            switch (E.entType)
            {
                case 'P':
                    len = ((PolyEnt)E).GetLength();
                    break;
                case 'G':
                    len = ((AreaEnt)E).GetPerimeter();
                    break;
            }
            switch (fld.units.ToLower())
            {
                case "ft":
                    len = len / 0.3048;
                    valS = len.ToString("0.0");
                    break;
                case "mi":
                    len = len / 1609.344;
                    valS = len.ToString("0.000");
                    break;
                case "km":
                    len = len / 1000;
                    valS = len.ToString("0.000");
                    break;
                default:
                    valS = len.ToString("0.0");
                    break;
            }
            m_initialVal = valS;

            // Row layout is a fixed 125-wide bold name label followed by a label holding the
            // formatted value.
            StackLayout S = new StackLayout() { Orientation = StackOrientation.Horizontal };
            S.HorizontalOptions = LayoutOptions.FillAndExpand;

            // label
            Label label = new Label();
            label.WidthRequest = 125;
            label.MinimumWidthRequest = 125;
            label.Text = fld.name;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalOptions = LayoutOptions.FillAndExpand;
            label.TextColor = Color.Black;
            label.FontAttributes = FontAttributes.Bold;
            label.BackgroundColor = Color.LightGray;
            S.Children.Add(label);

            //editor
            label = new Label();
            label.Text = valS;
            label.TextColor = Color.Black;
            label.BackgroundColor = FeatureForm.roColor;
            S.Children.Add(label);
            parent.Children.Add(S);
        }

        /// <summary>
        /// The remaining members are empty or fixed: the control adds no edits, ignores preset and
        /// lock calls, and reports itself read-only.
        /// </summary>
        public void Cancel() { }
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue) { lockedValue = null; return false; }
        public FieldDef GetFieldDef() { return m_fld; }
        public String GetName() { return m_fld.name; }
        public bool IsModified() { return false; }
        public bool IsReadonly() { return true; }
        public void PresetValue(string val) { }
        public void SetLockable(string val, bool initiallyLocked) { }
    }

    // these controls may be used on multiple forms with different layouts
    public class AreaControl : iFormControl
    {
        private string m_initialVal;
        private FieldDef m_fld;
        public void Close()
        {
            m_fld = null;
        }
        /// <summary>
        /// Only an area entity ('G') has an area; other types show 0. Examples from metres squared:
        /// 1000 with "sqft" gives "10763.9", 10000 with "ac" gives "2.47", and 10000 with "ha"
        /// gives "1.00". Unknown units show the raw value with one decimal.
        /// </summary>
        public AreaControl(FeatureForm form, StackLayout parent, FieldDef fld, Ent E)
        {
            m_fld = fld;
            double area = 0;
            string valS = "";
            switch (E.entType)
            {
                case 'G':
                    area = ((AreaEnt)E).GetArea();
                    break;
            }
            switch (fld.units.ToLower())
            {
                case "sqft":
                    area = area / 0.09290304;
                    valS = area.ToString("0.0");
                    break;
                case "sqmi":
                    area = area / 2589988.110336;
                    valS = area.ToString("0.000");
                    break;
                case "ac":
                    area = area * 0.000247105;
                    valS = area.ToString("0.00");
                    break;
                case "sqkm":
                    area = area / 1e6;
                    valS = area.ToString("0.000");
                    break;
                case "ha":
                    area = area * 0.0001;
                    valS = area.ToString("0.00");
                    break;                    
                default:
                    valS = area.ToString("0.0");
                    break;
            }
            m_initialVal = valS;

            StackLayout S = new StackLayout() { Orientation = StackOrientation.Horizontal };
            S.HorizontalOptions = LayoutOptions.FillAndExpand;

            // label
            Label label = new Label();
            label.WidthRequest = 125;
            label.MinimumWidthRequest = 125;
            label.Text = fld.name;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalOptions = LayoutOptions.FillAndExpand;
            label.TextColor = Color.Black;
            label.FontAttributes = FontAttributes.Bold;
            label.BackgroundColor = Color.LightGray;
            S.Children.Add(label);

            //editor
            label = new Label();
            label.Text = valS;
            label.TextColor = Color.Black;
            label.BackgroundColor = FeatureForm.roColor;
            S.Children.Add(label);
            parent.Children.Add(S);

        }
        /// <summary>
        /// Computed areas are never written back, so no edits and no locked value.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue) { lockedValue = null; return false; }
        public void Cancel() { }
        public FieldDef GetFieldDef() { return m_fld; }
        public String GetName() { return m_fld.name; }
        public bool IsModified() { return false; }
        public bool IsReadonly() { return true; }
        public void PresetValue(string val) { }
        public void SetLockable(string val, bool initiallyLocked) { }

    }

    // holds the value of a field but doesn't display a UI for the field 
    public class HiddenControl : iFormControl
    {
        private FieldDef m_fld;
        private string m_initialVal;
        public void Close()
        {
            m_fld = null;
        }
        /// <summary>
        /// Stores the field and value without adding anything to the parent layout.
        /// </summary>
        public HiddenControl(FeatureForm form, StackLayout parent, FieldDef fld, string val)
        {
            m_fld = fld;
            m_initialVal = val;
        }

        public void Cancel() { }

        public String GetName() { return m_fld.name; }

        /// <summary>
        /// Reports nothing, so hidden fields never appear in the edits that apply sends to the
        /// layer.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            return false;
        }
        public void PresetValue(string val)
        {

        }

        public FieldDef GetFieldDef() { return m_fld; }
        public void SetLockable(string val, bool initiallyLocked) { }
    }

    // can be multiple types of controls using EditBox for indiv ctrl forms
    public class TextControl : iFormControl
    {
        private FieldDef m_fld;
        private string m_initialVal;
        private Editor m_editor;
        private bool m_readOnly;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_parent;

        /// <summary>
        /// m_lockable becomes true only through SetLockable; m_locked is the current lock state;
        /// m_unsub records that TextChanged was subscribed so Close detaches it only then.
        /// </summary>
        bool m_lockable;
        bool m_locked;
        bool m_unsub;
        Button m_lockBtn;

        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_parent = null;
            m_initialVal = null;
            m_row = null;

            if (m_lockBtn != null) { m_lockBtn.Clicked -= Lock_Clicked; m_lockBtn = null; }
            if (m_unsub) { m_editor.TextChanged -= M_editor_TextChanged; }
        }

        /// <summary>
        /// A pending edit whose field name matches case-insensitively replaces the stored value,
        /// and the last match in the list wins. m_initialVal takes that value, so GetEdits compares
        /// later text against the pending edit.
        /// </summary>
        public TextControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, bool isReadOnly, List<FormEdit> edits)
        {
            m_fld = fld;
            if (fld == null) { return; }
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;

            if (edits != null)
            {
                foreach (FormEdit edit in edits)
                {  // find the edit for this editor
                    if (String.Compare(fld.name, edit.fieldName, true) == 0)
                    {
                        val = edit.value;
                    }
                }
            }
            m_initialVal = val;
            m_row = new StackLayout() { Orientation = StackOrientation.Horizontal };
            m_row.HorizontalOptions = LayoutOptions.FillAndExpand;

            // label
            StackLayout lblRow = new StackLayout() { Orientation = StackOrientation.Vertical, Padding = 0, Spacing = 0};
            lblRow.WidthRequest = 125;
            lblRow.MinimumWidthRequest = 125;
            lblRow.VerticalOptions = LayoutOptions.FillAndExpand;
            lblRow.BackgroundColor = Color.LightGray;

            Label label = new Label();
            label.WidthRequest = 125;
            label.MinimumWidthRequest = 125;
            label.Text = fld.name;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.TextColor = Color.Black;
            label.FontAttributes = FontAttributes.Bold;
          
            lblRow.Children.Add(label);

            // lock btn button
            m_lockBtn = new Button();
            m_lockBtn.Text = "Lock";
            m_lockBtn.FontSize = 10;
            m_lockBtn.Padding = new Thickness(2);
            m_lockBtn.HeightRequest = 20;
            m_lockBtn.WidthRequest = 50;
            m_lockBtn.BackgroundColor = Color.FromHex("c3c3c3");  
            m_lockBtn.Clicked += Lock_Clicked;
            m_lockBtn.IsVisible = false;
            m_lockBtn.HorizontalOptions = LayoutOptions.Center;
            lblRow.Children.Add(m_lockBtn);
            m_row.Children.Add(lblRow);
         

            m_editor = new Editor();
            m_editor.Text = val;
            if (fld.type == FieldTypes.NUMBER.ToString())
            {
                m_editor.Keyboard = Keyboard.Numeric;
            }
            // val must not be null here, since its length and newlines are read.
            if (val.Length > 20 || val.IndexOf("\n") > 0)
            {  // force second row
                m_editor.HeightRequest = 80;
            }
            m_editor.VerticalOptions = LayoutOptions.FillAndExpand;
            double swidth = m_form.m_mainPage.GetFtrFormWidth();
            // Leaves room for the 125-wide label column beside the editor.
            m_editor.WidthRequest = swidth - 133;


            // adjust height of editor for multi-line
            double lines = (val.Length + 15) / 20;  // there are at least ~20 chars in min width
            string[] vals = val.Split("\n".ToCharArray());
            if (vals.Length > lines)
            {
                lines = vals.Length;
            }
            lines++; // 1 spare for expansion
            if (lines > 30) { lines = 30; }  // max ht
            if (lines < 2.5) { lines = 2.5; }  // min height
            m_editor.HeightRequest = lines * m_editor.FontSize * 1.15;

            // Read-only editors are disabled and never subscribe to TextChanged, so they never
            // reveal the apply button.
            if (isReadOnly)
            {
                m_editor.BackgroundColor = FeatureForm.roColor;  // set to readonly color
                m_editor.IsEnabled = false;  // don't allow editing
            }
            else
            {
                m_editor.BackgroundColor = Color.White;
                // setup a listener for edits
                m_editor.TextChanged += M_editor_TextChanged;
                m_unsub = true;
            }
            m_row.Children.Add(m_editor);

            parent.Children.Add(m_row);
        }
        /// <summary>
        /// Scrolls so the row sits 30 units below the top, clamped at 0, then focuses the editor.
        /// m_row.Y is relative to the row's parent layout.
        /// </summary>
        public void SetFocus(ScrollView scrollView)
        {
            if (scrollView != null)
            {
                 double localY = m_row.Y;
                localY -= 30;
                if (localY < 0) { localY = 0; }
                scrollView.ScrollToAsync(0, localY, false);
            }
            m_editor.Focus();
        }

        private void Name_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            if (m_lockable)
            {
                if (m_locked) { setLockState(false); }
                else { setLockState(true); }
            }
        }
        /// <summary>
        /// Toggles the lock only after SetLockable has made the field lockable.
        /// </summary>
        private void Lock_Clicked(object sender, EventArgs e)
        {
            if (m_lockable)
            {
                if (m_locked) { setLockState(false); }
                else { setLockState(true); }
            }

        }

        /// <summary>
        /// Overwrites the editor text with val, then shows the lock button and applies the initial
        /// lock state.
        /// </summary>
        public void SetLockable(string val, bool initiallyLocked)
        {
            m_lockable = true;
            m_editor.Text = val;
            m_lockBtn.IsVisible = true;
            setLockState(initiallyLocked);

        }
        /// <summary>
        /// Locking is refused unless the field is lockable; locked shows a blue button and unlocked
        /// a grey one, and the text stays "Lock".
        /// </summary>
        private void setLockState(bool locked)
        {
            
                if (m_lockable && locked)
                {
                    m_locked = true;
                    m_lockBtn.BackgroundColor = Color.FromHex("6060ff");
                    m_lockBtn.Text = "Lock";
                }
                else
                {
                    m_locked = false;
                    m_lockBtn.BackgroundColor = Color.FromHex("c3c3c3");
                    m_lockBtn.Text = "Lock";
                }
            
        }


        /// <summary>
        /// Reports the editor text when it differs from the initial value, or when it is non-empty
        /// on a new feature or re-edit. Example: an existing feature whose text stays "a" reports
        /// nothing, while a new feature with "b" reports it. The locked value is returned only for
        /// a new, lockable, locked field. Otherwise EDITBY and EDITDATE are stamped with
        /// MainPage.Current's user or the current time.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            if (m_initialVal != m_editor.Text || (isNewFtr && m_editor.Text.Length > 0) || (isReEdit && m_editor.Text.Length > 0) )
            {  // edits were made
                if (isNewFtr && m_lockable && m_locked)
                {
                    lockedValue = m_editor.Text;
                }
                edits.Add(new FormEdit(m_fld.name, m_editor.Text));
                return true;
            }
            if(m_fld.type == FieldTypes.EDITBY.ToString())
            {
                edits.Add(new FormEdit(m_fld.name, MainPage.Current.m_deviceSettings.user));
                return true;
            }
            if (m_fld.type == FieldTypes.EDITDATE.ToString())
            {
                edits.Add(new FormEdit(m_fld.name, DateTime.Now.ToString("yyyy-MM-dd HH:mm") ));
                return true;
            }


            return false;
        }
        public void Cancel()
        {
        }

        /// <summary>
        /// Any text change reveals the apply button, which starts hidden for existing features.
        /// </summary>
        private void M_editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_form.showApply();
        }
        public String GetName() { return m_fld.name; }

        public FieldDef GetFieldDef() { return m_fld; }

        /// <summary>
        /// Sets the editor text directly; the change from m_initialVal is what makes GetEdits
        /// report it.
        /// </summary>
        public void PresetValue(string val)
        {
            m_editor.Text = val;
        }
    }
}
