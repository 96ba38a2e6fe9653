namespace ZalriLor
{
	/// <summary>
	/// How the shop's server is reached; the Protocal setting holds the number.
	/// </summary>
	public enum RequestProtocal
	{
		Tcp = 1,
		Http = 2
	}
}
