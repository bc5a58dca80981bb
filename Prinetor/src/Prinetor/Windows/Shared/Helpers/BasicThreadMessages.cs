namespace Prinetor.Windows.Shared.Helpers
{
	/// <summary>
	/// The values are explicit, so they stay fixed if members are reordered.
	/// </summary>
	public enum BasicThreadMessages
	{
		/// <summary>
		/// indicates the thread as to send a pause order
		/// </summary>
		Pause = 0,
		/// <summary>
		/// indicates the thread as to send a continue order
		/// </summary>
		Continue = 1,
		/// <summary>
		/// indicates the thread as to send a quit order
		/// </summary>
		Stop = 2
	}
}
