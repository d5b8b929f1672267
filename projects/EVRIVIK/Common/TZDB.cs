/*
 * Loads a NodaTime time-zone source from an embedded assembly resource or from a file, and keeps
 * the underlying stream until disposal, when the source reference is dropped as well.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using NodaTime.TimeZones;

using EVRIVIK.Reflection;
using EVRIVIK.IO;

namespace EVRIVIK.Common
{
	internal class TZDB : IDisposable 
	{
		private const string TZDB_RESOURCE = "NodaTime.TimeZones.Tzdb.nzd";

		private Stream m_Resource;
		internal TzdbDateTimeZoneSource m_Source;

		internal static TZDB FromResource(Assembly asm, string resource)
		{
			return new TZDB(ResourceStream.ReadResourceStream(asm, resource));
		}

		// The time-zone database that the NodaTime package embeds.
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static TZDB FromResource() { return FromResource(typeof(TzdbDateTimeZoneSource).Assembly, TZDB_RESOURCE); }

		internal static TZDB FromFile(string fileName)
		{
			return new TZDB(BinaryIO.ReadFileToStream(fileName));
		}

		private TZDB(Stream resourceStream)
		{
			m_Resource = resourceStream;
			// The source is built from the stream here, and the stream is kept in m_Resource so
			// that Dispose can release it.
			m_Source = TzdbDateTimeZoneSource.FromStream(resourceStream);
		}

		public void Dispose()
		{
			// Because of this null check, a second Dispose call does nothing.
			if (m_Resource != null)
			{
				m_Source = null;
				m_Resource.Dispose();
				m_Resource = null;
			}
		}
	}
}
