using System.Collections.Generic;

namespace NorvoRo
{
    /// <summary>
    /// Types of fields that are supported within Diamond/Sideshow.  
    /// Defined as an enum so we only get proper data types for a layer's fields
    /// by using one of these types
    /// </summary>
    public enum FieldTypes {
        TEXT = 0,
        NUMBER,   // couble
        DATE,
        PICK,
        LOG,
        ATTACH,  // Special attachment type
        LENGTH,   // expression, arithmetic type
        AREA,  // expression, arithmetic
        /// <summary>
        /// CENTROID uses the first vertex rather than a computed centre.
        /// </summary>
        EXPRESSION,  // Could be any type
        CENTROID,  // Pseudo-type - returns lon/lat of first vertex of a symbol or line
        EXPANDEDLINK,  // Stashes dbms.field names of referenced feature; no GUI content
        /// <summary>
        /// Fields are separated by '='.
        /// </summary>
        CREATEBY,  // Details of the creation of a feature:  programName=userName=deviceName=YYYY-DD-MM hh:mm:ss
        CREATEDATE,
        EDITBY, // Details of the last edit of a feature - same values as created
        EDITDATE,
        CHILDREFS,  // List of features that refer to this feature -- only useful for child table display
        AUTOINC,  // Auto-incrementing field
        LOGSHEET,  // Shows records from a child table associated with parent feature 
        SCADA,  // Contains pipe sensor or site info
    };
}
