// Starts the stand-in for the shade gateway: dotnet run --project stubs/Gateway [file]
using System;
using System.IO;
using System.Threading;

namespace Gateway
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "gateway.json");
			Gateway gateway = new Gateway(GatewayData.Load(path));
			gateway.Start();
			Console.WriteLine("Gateway stand-in: telnet on 127.0.0.1:{0}, serial line on 127.0.0.1:{1}", Gateway.TELNET_PORT, gateway.data.serialPort);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
