using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evrivik.IO
{
	/// <summary>
	/// High resolution timer based on the performance counter.
	/// </summary>
	public class CpuTimer
	{
		private long _frequency;			// Initial frequency
		private long _start;				// Initialization start count.
		private long _current;				// Current count.
		private double _frequencyMs;		// Frequency in milliseconds.

		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceFrequency(ref long frequency);

		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceCounter (ref long count);


		/// <summary>
		/// Inititialize the timer. Must be called before QueryMs() to get valid values!
		/// </summary>
		public void Init()
		{
			_frequency = Stopwatch.Frequency;
			_frequencyMs = _frequency / 1000.0 ;
			_start = Stopwatch.GetTimestamp();
		}


		/// <summary>
		/// Get the elapsed milliseconds since the last query and restart the count.
		/// </summary>
		/// <returns>Milliseconds elapsed.</returns>
		public double QueryMs()
		{
			_current = Stopwatch.GetTimestamp();
			double val = (_current - _start) / _frequencyMs;
			_start = Stopwatch.GetTimestamp();

			return val;
		}


		/// <summary>
		/// Restart the count from now.
		/// </summary>
		public void Reset()
		{
			_start = Stopwatch.GetTimestamp();
		}
	}
}
