namespace ObnoRo.Util
{
	/// <summary>
	/// A single file of files.txt: its name on the hosting, its local path, hash and size.
	/// </summary>
	public interface IFileUpdateEntry
	{
		string FtpFileName { get; }
		string LocalFileName { get; }
		string Sha1 { get; }
		long FileSize { get; }
	}
}
