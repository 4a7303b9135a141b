namespace Melmebex.Updater
{
    /// <summary>
    /// The update result, returned as the updater's exit code.
    /// </summary>
    public enum eResult
    {
        eSuccess = 0,
        eErrorFileNotFound,
        eFatalEmptyOperand,
        eFatalFileExistenceConflict,
        eErrorCopyingFile,
        eUpdateInNewInstance,
        eFatalUnknownConflict,
        eErrorFolderNotFound,
        eErrorDecompress,
        eErrorRunningFile
    }
}
