namespace SOLRONIX.ElementEditorFolder
{
    /// <summary>
    /// Enumeration of special cell types that require custom editing behavior
    /// </summary>
    public enum DataGridCellType
    {
        /// <summary>
        /// Members take implicit values from their order, so reordering changes any stored numeric
        /// value.
        /// </summary>
        LongDescription,      // Multi-line text editing
        ComponentTypeButton,  // Dropdown for component type selection
        SKeyButton,           // Dropdown for S-key selection  
        ComboBox,             // Standard dropdown selection
        ConnectionReference   // Fixed/read-only cell
    }
}
