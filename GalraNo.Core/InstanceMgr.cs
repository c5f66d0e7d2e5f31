namespace GalraNo.Core
{
	/// <summary>
	/// Names the component that owns a database client, for diagnostics.
	/// </summary>
	public class InstanceMgr
	{
		private string m_name;

		public InstanceMgr(string name)
		{
			m_name = name;
		}
	}
}
