namespace ElviLor.Unity.Updater
{
    /// <summary>
    /// Download and update progress events. fg_downloader raises the file events from its coroutine
    /// every frame.
    /// </summary>
    public interface fg_interface_downloader
    {
        void FileProgressUpdated(string fileName, ulong bytesDL, ulong bytesTotal);
        void UpdateProgressUpdated(string packageName, int numFiles, int totalFiles);
        void FileComplete();
        void UpdateComplete(bool wasCanceled);
    }
}
