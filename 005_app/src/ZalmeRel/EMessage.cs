namespace ZalmeRel
{
    /// <summary>
    /// Messages that SynevanMessageBox shows by id; the text of each is a localised resource.
    /// </summary>
    public enum EMessage
    {
        /// <summary>A batch run was started and goes on in the background.</summary>
        BatchInProgress,
    }
}
