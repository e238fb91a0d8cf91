// Stand-in for SQLite.Net-PCL (not served): its connection hands on to sqlite-net-pcl's SQLite engine.
namespace SQLite.Net.Interop
{
	public interface ISQLitePlatform { }
}

namespace SQLite.Net
{
	public class SQLiteConnection : SQLite.SQLiteConnection
	{
		public SQLiteConnection(SQLite.Net.Interop.ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
			: base(databasePath, storeDateTimeAsTicks) { }
	}
}

namespace SQLite.Net.Platform.XamarinAndroid
{
	public class SQLitePlatformAndroid : SQLite.Net.Interop.ISQLitePlatform { }
}
