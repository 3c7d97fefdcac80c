using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace NorvoRo
{
    /// <summary>
    /// Pick list control for Edit dialog
    /// </summary>
    public class PickControl : iFormControl
    {
        private FieldDef m_fld;  // field def
        private string m_initialVal;  // Initial value - used to see whether field has been edited
        private Picker m_picker; // Editor widget
        private FeatureForm m_form;
        private bool m_lockable;  // if true, field can be "policy locked"
        private bool m_locked;  // if true, currently policy locked
        private Button m_lockBtn;
        private StackLayout m_row;

        /// <summary>
        /// Close and free resources
        /// </summary>
        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_initialVal = null;

            // The null checks let Close run twice without throwing.
            if(m_lockBtn != null)
                m_lockBtn.Clicked -= Lock_Clicked;
            m_lockBtn = null;

            if(m_picker != null)
                m_picker.SelectedIndexChanged -=  M_picker_SelectedIndexChanged;
            m_picker = null;
        }

        /// <summary>
        /// Constructor for picklist control
        /// </summary>
        /// <param name="parent">Stack layout beiung constructed</param>
        /// <param name="fld">Field definition</param>
        /// <param name="val">Initial value of field</param>
        /// <param name="edits">List of edits created so far for form</param>
        public PickControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, List<FormEdit> edits)
        {
            m_fld = fld;
            m_form = form;
            // A pending edit for this field overrides the passed value; matching ignores case, and
            // if several match the last one wins.
            if (edits != null)
            {
                foreach (FormEdit fe in edits)
                {
                    if (String.Compare(fld.name,fe.fieldName,true) == 0)
                        val = fe.value;
                }
            }
            // Taken after any pending edit, so reopening a form with an unapplied edit does not
            // count that edit as a new change.
            m_initialVal = val;

            // create overall layout containing
            //   (pick list name) AND   [loc button] (Stacklayout LLH)   |    picklist
            StackLayout sl = new StackLayout();
            m_row = sl;
            sl.Orientation = StackOrientation.Horizontal;
            sl.HorizontalOptions = LayoutOptions.FillAndExpand;

            StackLayout llstack = new StackLayout();
            llstack.Orientation = StackOrientation.Vertical;
            llstack.Padding = 0;
            llstack.Spacing = 0;
            llstack.WidthRequest = 125;
            llstack.MinimumWidthRequest = 125;
            llstack.VerticalOptions = LayoutOptions.FillAndExpand;
            llstack.BackgroundColor = Color.LightGray;

            MR.Gestures.Label fieldName = new MR.Gestures.Label();  // Field Name
            fieldName.WidthRequest = 125; // make all the widths the same
            fieldName.MinimumWidthRequest = 125;
            fieldName.Text = fld.name;
            fieldName.HorizontalTextAlignment = TextAlignment.Center;
            fieldName.TextColor = Color.Black;
            fieldName.FontAttributes = FontAttributes.Bold;
            llstack.Children.Add(fieldName);

            // Hidden until SetLockable is called, so only lockable fields on a new-feature form
            // show the lock button.
            m_lockBtn = new Button();
            m_lockBtn.Text = "Lock";
            m_lockBtn.FontSize = 10;
            m_lockBtn.Padding = new Thickness(2);
            m_lockBtn.HeightRequest = 20;  // don't follow GUI guidelines on these 
            m_lockBtn.WidthRequest = 50;
            m_lockBtn.BackgroundColor = Color.FromHex("c3c3c3");
            m_lockBtn.Padding = new Thickness(2);
            m_lockBtn.Clicked += Lock_Clicked;
            m_lockBtn.IsVisible = false;
            m_lockBtn.HorizontalOptions = LayoutOptions.Center;
            llstack.Children.Add(m_lockBtn);
            sl.Children.Add(llstack);

            m_picker = new Picker();
            // The current value goes in as item 0 and is selected, so a value not in the pick list
            // still shows; a value that is in the list appears twice.
            m_picker.Items.Add(val);
            m_picker.SelectedIndex = 0;
            m_picker.HorizontalOptions = LayoutOptions.FillAndExpand;
            foreach (string s in fld.pickList)
                m_picker.Items.Add(s);
            // Hooked after the initial selection is set, so building the control does not trigger
            // showApply.
            m_picker.SelectedIndexChanged += M_picker_SelectedIndexChanged;
            sl.Children.Add(m_picker);

            parent.Children.Add(sl);
        }

        /// <summary>
        /// Set scroll posn to see this control and give it focus
        /// </summary>
        public void SetFocus(ScrollView scrollView)
        {
            if (scrollView != null)
            {
                // Row Y is only valid after layout, so calling this before the page is laid out
                // scrolls to the top.
                double y = m_row.Y; // Control position on page
                // Scrolls 30 units above the row so some of the previous field stays visible,
                // clamped at 0 for rows near the top.
                y-=30;
                if(y < 0)
                    y = 0;
                // Not awaited; the scroll runs without animation and this method returns before it
                // finishes.
                scrollView.ScrollToAsync(0, y, false);
            }
        }
        /// <summary>
        /// Tapped closed lock button, toggle between locked/unlocked states
        /// </summary>
        private void Lock_Clicked(object sender, EventArgs e)
        {
            // Clicks do nothing until SetLockable has made the field lockable.
            if (m_lockable)
            {
                if (m_locked)
                    setLockState(false);    // unlock
                else
                    setLockState(true); // Lock it
            }
        }

        /// <summary>
        /// Set field to be lockable for when the user opens the form to add a new feature. 
        /// See field documentation for "policy locks"
        /// </summary>
        /// <param name="val">The Policy locked value</param>
        /// <param name="initiallyLocked">True if initially locked</param>
        public void SetLockable(string val, bool initiallyLocked)
        {
            m_lockable = true;
            // If val is not one of the picker items, nothing is selected.
            m_picker.SelectedItem = val;  // Presume we're locking new features and show locked value
            m_lockBtn.IsVisible = true;
            // Called after m_lockable is set, because setLockState ignores a lock request on a
            // field that is not lockable.
            setLockState(initiallyLocked);
        }

        /// <summary>
        /// Set lock state (only applies if m_lockable is true)
        /// </summary>
        /// <param name="locked">If true, lock the field</param>
        private void setLockState(bool locked)
        {
            // Any call that is not a lock on a lockable field leaves the control unlocked with the
            // grey colour, so m_locked can never be true for a non-lockable field.
            if (m_lockable && locked)
            {
                m_locked = true;
                m_lockBtn.BackgroundColor = Color.FromHex("6060ff");
            }
            else
            {
                m_locked = false;
                m_lockBtn.BackgroundColor = Color.FromHex("c3c3c3");
            }
        }

        /// <summary>
        /// Collect edits
        /// </summary>
        /// <param name="edits">Where to stash them</param>
        /// <param name="isReEdit">True if this control is for the re-edit of note</param>
        /// <param name="isNewFtr">True if user is adding a new feature</param>
        /// <param name="lockedValue">New value for preset if field was locked</param>
        /// <returns>True if there is an edit return thru the list</returns>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null; // Set if field was locked

            string val = (string)m_picker.SelectedItem ?? "";  // Read value from controls
            // On a new feature or a re-edit, any non-empty value is reported even when unchanged,
            // so presets and locked values get written. Nothing selected reads as "".
            if (m_initialVal != val || (isNewFtr && val.Length > 0) || (isReEdit && val.Length > 0))
            {
                // The locked value is passed back only when adding a new feature, so the caller
                // can preset it on the next new form.
                if (isNewFtr && m_lockable && m_locked)
                {
                    lockedValue = val;  // return the value to be presumed
                }
                edits.Add(new FormEdit(m_fld.name, val));
                return true;
            }
            return false;
        }
        public void Cancel()
        {
        }

        private void M_picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_form.showApply();
        }

        public string GetName()
        {
            return m_fld.name;
        }

        public FieldDef GetFieldDef()
        {
            return m_fld;
        }

        public void PresetValue(string val)
        {
        }
    }
}
