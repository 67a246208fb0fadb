namespace Galvotro
{
	/// <summary>
	/// A sent mail whose copy is still to be found in the folder at folderpath, by its guid.
	/// </summary>
	public class PendingMap
	{
		public string guid;
		public string folderpath;

		public PendingMap(string guid, string folderpath)
		{
			this.guid = guid;
			this.folderpath = folderpath;
		}
	}
}
