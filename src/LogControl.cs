using System;
using System.Collections.Generic;
using Xamarin.Forms;
using static NorvoRo.FtrLayer;

namespace NorvoRo
{
    /// <summary>
    /// Log text control
    /// </summary>
    public class LogControl : iFormControl
    {
        private FieldDef m_fld;  // field def
        private string m_initialVal;  // Initial value - used to see whether field has been edited
        private Editor m_editor; // Editor widget
        private bool m_readOnly;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_parent;
        private bool m_lockable;  // if true, field can be "policy locked"
        private bool m_locked;  // if true, currently policy locked
        private Image m_lockImg;
        private string m_newNoteHeader;
        private bool m_isReEdit;

        /// <summary>
        /// Close and free resources
        /// </summary>
        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_parent = null;
            m_row = null;
            if(m_editor != null)
                m_editor.TextChanged -= EditorTextChanged; 
            m_editor = null;
        }

        /// <summary>
        /// Constructor for LOG control
        /// </summary>
        /// <param name="parent">Stack layout beiung constructed</param>
        /// <param name="fld">Field definition</param>
        /// <param name="val">Initial value of field</param>
        /// <param name="isReadOnly">True if control is display only</param>
        /// <param name="edits">List of edits built so far for form</param>
        public LogControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, bool isReadOnly, List<FormEdit> edits, bool isReEdit)
        {
            m_fld = fld;
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;
            m_isReEdit = isReEdit;
            string origVal;
            // Stored log text cannot be edited here, so the editor starts empty and any non-empty
            // entry counts as a new note.
            origVal = ""; // The "orig" value of the log field is considered "" because 
                                // whatever is in the db can't be edited. Only new stuff can be added.

            if(edits != null)
            {
                foreach(FormEdit fe in edits)
                {
                    if(String.Compare(fld.name,fe.fieldName,true) == 0)
                    {
                        // On a re-edit, the pending note is placed back in the editor with its
                        // "{+}" marker and header removed. GetEdits then adds them back.
                        if (isReEdit)
                        {
                            origVal = fe.value;
                            if (origVal.StartsWith("{+}"))   //prune off the standard note stamp
                                origVal = origVal.Substring(3);

                            // There should be a note heading as the first line, but if a user has intentionally
                            // deleted it, must check. It is taken to be there only if a '/' or '@'
                            // appears and none first appears past the end of that line
                            int firstEol = origVal.IndexOfAny("\r\n".ToCharArray());
                            // For example, "3/04/2024 bob\r\ntext" gives firstEol 13 with '/' at
                            // 1, so the header is "3/04/2024 bob". If the first '/' or '@' comes
                            // after the line end, or neither appears, nothing is split off.
                            if( firstEol > 0 && origVal.IndexOfAny("/@".ToCharArray()) >= 0 &&  origVal.IndexOf('/') < firstEol &&  origVal.IndexOf('@') < firstEol)
                            {
                                m_newNoteHeader = origVal.Substring(0, firstEol);
                                // Only the character at firstEol is skipped; the leftover "\n" of
                                // a CRLF is removed by the Trim below.
                                origVal = origVal.Substring(firstEol + 1);
                            }
                            origVal = origVal.Trim("\r\n ".ToCharArray());
                        }
                        else
                        {
                            // Not a re-edit: the pending note is shown under the stored log as
                            // read-only text, and the editor starts empty.
                            origVal = "";   // Log value from DB
                            string e = fe.value;  // Pending edit is just added junk that should be initial in edit widget
                            if (e.StartsWith("{+}"))
                                e = e.Substring(3);
                            val += "\r\n\r\n" + e;
                        }
                    } 
                }
            }
            m_initialVal = origVal;

            // A header kept from a re-edit keeps the note's first date and user; otherwise today's
            // date and the device user are used.
            if(m_newNoteHeader == null)
                m_newNoteHeader = DateTime.Now.ToString("M/dd/yyyy") + " " + form.m_mainPage.m_deviceSettings.user;  //insert stamp for newNote

            StackLayout sl = new StackLayout();
            sl.Orientation = StackOrientation.Horizontal;
            sl.HorizontalOptions = LayoutOptions.FillAndExpand;
            m_row = sl;

            Label fieldName = new Label();  // Field Name
            fieldName.WidthRequest = 125; // make all the widths the same
            fieldName.Text = fld.name;
            fieldName.HorizontalTextAlignment = TextAlignment.Center;
            fieldName.TextColor = Color.Black;
            fieldName.FontAttributes = FontAttributes.Bold;
            fieldName.BackgroundColor = Color.LightGray;

            sl.Children.Add(fieldName);

            StackLayout editStack = new StackLayout();
            editStack.Orientation = StackOrientation.Vertical;
            editStack.Padding = 0;
            editStack.Spacing = 0;
            editStack.VerticalOptions = LayoutOptions.FillAndExpand;

            Label oldLog = new Label();
            oldLog.Text = val;
            oldLog.VerticalOptions = LayoutOptions.FillAndExpand;
            double formWidth = m_form.m_mainPage.GetFtrFormWidth();
            // Both oldLog and the editor take the form width minus 133: the 125-wide name label
            // plus some spacing.
            oldLog.WidthRequest = (formWidth-133);

            editStack.Children.Add(oldLog);

            // Read-only forms create no Editor, so m_editor stays null and GetEdits reports
            // nothing.
            if (!isReadOnly)
            {
                Editor e = new Editor();
                e.HeightRequest = 50;
                e.WidthRequest = formWidth - 133; 
                e.Text = origVal;
                e.TextChanged += EditorTextChanged;
                m_editor = e;
                editStack.Children.Add(e);
            }
            sl.Children.Add(editStack);
            parent.Children.Add(sl);
        }

        public void EditorTextChanged(object sender, TextChangedEventArgs ea)
        {
            m_form.showApply();
        }

        /// <summary>
        /// Can't be a lockable field
        /// </summary>
        /// <param name="val"></param>
        public void SetLockable(string val, bool initiallyLocked)
        {
        }

        /// <summary>
        /// Collect edits
        /// </summary>
        /// <param name="edits">Where to stash them</param>
        /// <param name="isReEdit">True if this control is for a re-edit of note</param>
        /// <param name="isNewFtr">True if user is adding a new feature</param>
        /// <param name="lockedValue">New value for preset if field was locked (unused for logs)</param>
        /// <returns>True if there is an edit return thru the list</returns>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            if (m_editor == null)
                return false;

            // An empty entry on an edit that is neither new nor a re-edit matches m_initialVal and
            // adds no note.
            if (m_initialVal != m_editor.Text || (isNewFtr && m_editor.Text.Length > 0) || (isReEdit && m_editor.Text.Length > 0))
            {
                string newEdit = m_editor.Text.Trim("\r\n ".ToCharArray()); // user's entry
                // Every note is stored as "{+}" + header + CRLF + text; the constructor removes
                // exactly this on a re-edit.
                newEdit = "{+}" + m_newNoteHeader + "\r\n" + newEdit;
                edits.Add(new FormEdit(m_fld.name, newEdit));
                return true;
            }
            return false;
        }

        public void Cancel()
        {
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
