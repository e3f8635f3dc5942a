namespace ObnoRo.Util
{
	/// <summary>
	/// Running work that can be asked to stop through Cancel.
	/// </summary>
	public interface ICancellable
	{
		void Cancel();
	}
}
