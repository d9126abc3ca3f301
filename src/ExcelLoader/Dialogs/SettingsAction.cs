namespace ZoneApp
{
    /// <summary>
    /// Each action makes one kind of change; the values are not flags and cannot be combined.
    /// </summary>
    public enum SettingsAction
    {
        /// <summary>
        /// Do not add anything to the creation options list on Files tab
        /// </summary>
        None,

        /// <summary>
        /// Only add a new option
        /// </summary>
        Add,

        /// <summary>
        /// Only rename an existing option
        /// </summary>
        Rename,

        /// <summary>
        /// Only delete an existing option
        /// </summary>
        Delete
    }

}
