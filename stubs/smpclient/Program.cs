// Stand-in for the SMP client, the outside program that swanbrowser's `command` setting starts: it prints the
// arguments it was started with, takes the UDP settings on 127.255.255.254:4446 and answers the status request.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace smpclient {
	static class Program {
		// The port that swanbrowser's App.Run listens on for the status answer.
		const int STATUS_PORT = 4447;

		static void Main(string[] args) {
			// Bound before the args line, so whoever sees that line can send to it.
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.255.255.254"), 4446));
			Console.WriteLine("args: " + string.Join(" ", args));
			// Connected (not 0) once a config was handed over on the command line.
			int status = (0 < args.Length) ? 1 : 0;
			while (true) {
				IPEndPoint ep = null;
				string msg = Encoding.ASCII.GetString(udp.Receive(ref ep));
				if (msg.StartsWith("TCP:")) {
					Console.WriteLine("setting: " + msg);
				} else if (msg == "GET") {
					byte[] rep = Encoding.ASCII.GetBytes("GWSTAT:" + status);
					udp.Send(rep, rep.Length, new IPEndPoint(ep.Address, STATUS_PORT));
				}
			}
		}
	}
}
