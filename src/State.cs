namespace ZalriLor
{
	/// <summary>
	/// Win32 service states, as SERVICE_STATUS.currentState holds them.
	/// </summary>
	public enum State
	{
		SERVICE_START_PENDING = 0x00000002,
		SERVICE_RUNNING = 0x00000004
	}
}
