namespace ZalriLor.Interface
{
	/// <summary>
	/// What happened to the record an UpdateList row names; stored as int in Status_UpdateList.
	/// </summary>
	public enum UpdateState
	{
		Added = 1,
		Modified = 2,
		Consigning = 3
	}
}
