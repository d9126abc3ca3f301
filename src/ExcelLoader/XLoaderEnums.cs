namespace XLoader
{
    /// <summary>
    /// Enum to count
    /// </summary>
    public enum LabFeatureId
    {
        /// <summary>
        /// Return none when something goes wrong
        /// </summary>
        None = 0,

        /// <summary>
        /// Singleton dialog to lab features
        /// </summary>
        TelsatraLabsGeneral,

        /// <summary>
        /// Counter for zone manager lab feature
        /// </summary>
        DalvoRio,

        /// <summary>
        /// Counter for area manager lab feature 
        /// </summary>
        TelsatraLabsArea,


        /// <summary>
        /// Values run on in order from None = 0, so inserting a member above this one shifts it and
        /// every later value.
        /// </summary>
        TelsatraLabsExcel,

        TelsatraLabsInventory

    }
}
