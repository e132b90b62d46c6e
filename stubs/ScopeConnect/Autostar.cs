// Stand-in for the telescope mount and its serial connection library. No mount is driven:
// Connect opens nothing and accepts any "com<N>" port, and each guide pulse is kept in Pulses
// so that a run or a test can read what the guider sent.
using System.Collections;

namespace DigitalSkyImaging
{
	public enum ClientType {ELECTRONIC_IMAGER};
}

namespace Valvinex.ScopeConnect
{
	public class Autostar
	{
		public enum Direction {PLUS_RA, MINUS_RA, PLUS_DEC, MINUS_DEC};

		public class Pulse
		{
			public Direction DecDir;
			public int DecMs;
			public Direction RaDir;
			public int RaMs;
		}

		public string ProdStr = "Autostar";
		public string VerStr = "43Eg#";
		public ArrayList Pulses = new ArrayList();
		private bool connected;

		public bool Connected
		{
			get{return connected;}
		}

		public bool Connect(string port, DigitalSkyImaging.ClientType client, int timeout)
		{
			int n;
			connected = port.StartsWith("com") && int.TryParse(port.Substring(3), out n);
			return connected;
		}

		public void Guide(Direction decDir, int decMs, Direction raDir, int raMs)
		{
			Pulse p = new Pulse();
			p.DecDir = decDir;
			p.DecMs = decMs;
			p.RaDir = raDir;
			p.RaMs = raMs;
			lock(Pulses)
				Pulses.Add(p);
		}
	}
}
