// Stand-in for the WiRNS server's process: runs the server stand-in in Wirns_Main.dll.
namespace WiRNS
{
	public class Program
	{
		public static void Main()
		{
			Server.Run();
		}
	}
}
