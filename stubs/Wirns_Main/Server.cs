// Stand-in for the WiRNS server, which is not part of this project. It reports itself running
// in the registry, answers each request at http://<wirnsip>/ with a short page naming the path,
// and logs each request to wirns.log in its folder, until it is killed.
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace WiRNS
{
	public class Server
	{
		public static void Run()
		{
			RegistryKey regKey = Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\configuration");
			string wirnsIP = Convert.ToString(regKey.GetValue("wirnsip", "127.0.0.1"));
			regKey.SetValue("running", "1");
			regKey.Close();

			string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wirns.log");
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://" + wirnsIP + "/");
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string path = context.Request.Url.AbsolutePath;
				File.AppendAllText(log, DateTime.Now.ToString("s") + " GET " + path + Environment.NewLine);
				byte[] page = Encoding.UTF8.GetBytes("<html><body>WiRNS " + path + "</body></html>");
				context.Response.ContentType = "text/html";
				context.Response.OutputStream.Write(page, 0, page.Length);
				context.Response.Close();
			}
		}
	}
}
