using System.Collections.Generic;
using Xamarin.Forms;

namespace NorvoRo
{
    /// <summary>
    /// Each value is one of the forms that can be opened; None = 0 is the default.
    /// </summary>
    public enum FormNames { None = 0, Restore, MainMenu, MapList, Deny };  // List of forms that can be opened

    /// <summary>
    /// Common interface to each type of native form control to simplify
    /// the controls code
    /// </summary>
    public interface iFormControl
    {
        /// <summary>
        /// Set a field value - used for Field Groups. The FieldGroup uses the last value 
        /// set for feature, not the DB value
        /// </summary>
        /// <param name="val">New value</param>
        void PresetValue(string val);

        /// <summary>
        /// Set field as lockable for when user opens form to add new feature. Series of forms can be filled in
        /// and then the fld can be "policy-locked" with the default value. ie if a landbase will 
        /// always have SENDMAIL T, we can lock it so user doesn't have to set it for each feature.
        /// </summary>
        /// <param name="val">Locked value</param>
        /// <param name="initiallyLocked">False if user not holding shift - ie unlocked</param>
        void SetLockable(string val, bool initiallyLocked);

        /// <summary>
        /// Return the field definition
        /// </summary>
        /// <returns></returns>
        FieldDef GetFieldDef();

        /// <summary>
        /// Return the fieldname
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Free any resources and unhook event
        /// </summary>
        void Cancel();

        /// <summary>
        /// Free any resources
        /// </summary>
        void Close();

        /// <summary>
        /// See if edit value changed and add any changes to list
        /// </summary>
        /// <param name="edits">Add any edits into this list</param>
        /// <param name="isReEdit">If true, this is a note field where last note had no edits.  
        /// Need to change mode to EDIT</param>
        /// <param name="isNewFtr">If true a new feature is being added</param>
        /// <param name="lockedValue">If preset field is locked, then apply returns therevised value
        /// so it can be presen the next time through</param>
        /// <returns>True if there are changes in the passed list</returns>
        bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue);
    }


}
