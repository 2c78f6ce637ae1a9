/*
 * Starts the application by running the PathEticMainForm window on a single-threaded apartment
 * thread.
 */
using System;
using System.Windows.Forms;

namespace IxsaRex.pathetic
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new PathEticMainForm());
		}
	}
}
