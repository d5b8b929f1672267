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
			QueryPerformanceFrequency(ref _frequency);
			_frequencyMs = _frequency / 1000.0 ;
			QueryPerformanceCounter(ref _start);
		}


		/// <summary>
		/// Get the elapsed milliseconds since the last query and restart the count.
		/// </summary>
		/// <returns>Milliseconds elapsed.</returns>
		public double QueryMs()
		{
			QueryPerformanceCounter(ref _current);
			double val = (_current - _start) / _frequencyMs;
			QueryPerformanceCounter(ref _start);

			return val;
		}
	}
}
