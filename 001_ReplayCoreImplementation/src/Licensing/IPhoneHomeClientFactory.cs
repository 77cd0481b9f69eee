namespace Replay.Core.Implementation.Licensing
{
	/// <summary>
	/// Declares interface of phone home client factory.
	/// </summary>
	public interface IPhoneHomeClientFactory
	{
		/// <summary>
		/// Creates a client to use remote phone home operations.
		/// </summary>
		/// <returns>Created client.</returns>
		IPhoneHomeClient Create();

		/// <summary>
		/// Creates a client to the specified remote address to use remote phone home operations.
		/// </summary>
		/// <param name="remoteAddress">Remote address to use.</param>
		/// <returns>Created client.</returns>
		IPhoneHomeClient Create(string remoteAddress);
	}
}
