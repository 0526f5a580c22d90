namespace ElviLor.Unity.Updater
{
	public interface fg_interface_log
	{
		/// <summary>
		/// newLine can contain rich-text color tags from errors and exceptions.
		/// </summary>
		void LogUpdated(string newLine);
		void LogCleared();
		void LogSessionStart();
		void LogSessionEnd();
	}
}
