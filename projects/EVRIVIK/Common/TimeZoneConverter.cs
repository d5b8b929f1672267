/*
 * Converts zone ids between IANA and Windows forms and shifts DateTime values between UTC, the
 * server zone (TimeZoneInfo.Local) and named zones. The instance holds a loaded zone database and
 * a conversion engine. The database source supplies the canonical id map, the Windows mappings,
 * the zone locations and the zone lookup. The public Convert* methods only forward to the engine,
 * which calls back through its Converter link for zone lookups, so both must be set before the
 * first conversion. Kind Local marks a server or zone wall time and Kind Utc marks UTC; where a
 * zone lookup returns null, the engines return DateTime.MinValue.
 */
using NodaTime;
using NodaTime.TimeZones;
using NodaTime.TimeZones.Cldr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Time Zone abstraction to operates:
    /// Given these terms:
    /// UTC  = Coordinated Universal Time
    /// IANA = Time zone Identifier by IANA (Olson)
    /// WIN = Time zone Identifier by Windows
    /// DateTimeAwareness: for a given dt has its Kind attribute set: Utc, Local (not for DateTimeKind.Unspecified)
    /// </summary>
    public class TimeZoneConverter : Singleton<TimeZoneConverter>
    {
        #region instance management

        /// <summary>
        /// Loads the default database, then installs the engine named by m_DefaultEngine; every
        /// conversion needs both.
        /// </summary>
        private TimeZoneConverter()
        {
            Init();
            InitEngine();
        }
        /// <summary>
        /// Releases the database before the base disposal; the engine stays assigned.
        /// </summary>
        protected override void ExecuteDispose()
        {
            this.Reset();
            base.ExecuteDispose();
        }
        /// <summary>
        /// Each Init* variant disposes any database already loaded before loading its replacement.
        /// The engine keeps working afterwards, because it reaches the database through this
        /// instance on every call.
        /// </summary>
        public void Init()
        {
            this.Reset();
            this.m_TZDB = TZDB.FromResource();
        }

        public void InitFromResource(Assembly asm, string resource)
        {
            this.Reset();
            this.m_TZDB = TZDB.FromResource(asm: asm, resource: resource);
        }

        public void InitFromFile(string fileName)
        {
            this.Reset();
            this.m_TZDB = TZDB.FromFile(fileName: fileName);
        }

        #region misc internals

        /// <summary>
        /// Every id lookup reads its m_Source, so it is null only between Reset and the end of an
        /// Init* call, or after disposal.
        /// </summary>
        private TZDB m_TZDB = null;
        private void Reset()
        {
            if (this.m_TZDB != null)
            {
                this.m_TZDB.Dispose();
                this.m_TZDB = null;
            }
        }
        #endregion

        #endregion

        #region ZoneIdIanaToWindowsZoneId

        /// <summary>
        /// Returns the Windows id for an IANA id, or null when no Windows mapping lists any related
        /// id; the input is trimmed first, so it must not be null.
        /// </summary>
        public string ZoneIdIanaToWindows(string ianaZoneId)
        {
            ianaZoneId = ianaZoneId.Trim();

            // These three ids map straight to the Windows id UTC. This match is exact and
            // case-sensitive, while the lookup below ignores case.
            if (new[] { "Etc/UTC", "Etc/UCT", "Etc/GMT" }.Contains(ianaZoneId)) return "UTC";


            var src = this.m_TZDB.m_Source;

            // Selects every canonical-map entry whose key or value equals the input ignoring case.
            var foundLinks = from x in src.CanonicalIdMap
                             where x.Value.ToUpper() == ianaZoneId.ToUpper() || x.Key.ToUpper() == ianaZoneId.ToUpper()
                             select x;
            // Flattens the matches into one distinct list of related ids, because a Windows
            // mapping may list any of them. Example: input A matching entries X→A and A→A gives
            // links {X, A}.
            var links = new List<string>()
                .Concat(foundLinks.Select(x => x.Key))
                .Concat(foundLinks.Select(x => x.Value))
                .Distinct()
                .ToList()
                ;
            MapZone foundMap = null;
            // Keeps each map zone whose TZDB id list shares at least one id with links; several
            // can match when an id is listed under different territories.
            var maps = src.WindowsMapping.MapZones.Where(x => x.TzdbIds.Intersect(links).Count() > 0).ToList();
            if (maps.IsNullOrEmpty())
            {
                return null;
            }
            // With several candidates, the country code of the first zone location whose id is in
            // links picks the map with that territory. If no location or no territory matches, the
            // first candidate is used below.
            if (maps.Count > 1)
            {
                var zloc = src.ZoneLocations.FirstOrDefault(l => links.Contains(l.ZoneId));
                if (zloc is not null)
                {
                    foundMap = maps.FirstOrDefault(item => item.Territory == zloc.CountryCode);
                }
            }
            if (foundMap is null)
            {
                foundMap = maps[0];
            }
            return foundMap.WindowsId;
        }
        #endregion

        #region WindowsZoneIdToIanaZoneId

        public string ZoneIdWindowsToIana(string windowsZoneId)
        {
            // Only the exact upper-case spelling takes this shortcut; any other spelling goes
            // through the system lookup.
            if (windowsZoneId.Equals("UTC", StringComparison.Ordinal))
            {
                return "Etc/UTC";
            }
            var src = this.m_TZDB.m_Source;
            // FindSystemTimeZoneById throws TimeZoneNotFoundException for an id the system does
            // not know. The found zone's Id, not the argument, becomes the primary-mapping key,
            // and the mapped id is then canonicalised.
            var tzi = TimeZoneInfo.FindSystemTimeZoneById(id: windowsZoneId);
            if (tzi == null) return null;
            var zoneId = src.WindowsMapping.PrimaryMapping.TryGetValue(tzi.Id, out var mapped) ? mapped : null;
            if (zoneId == null) return null;
            var ret = src.CanonicalIdMap[zoneId];
            return ret;
        }
        /// <summary>
        /// Uses only the zone's Id, so a custom TimeZoneInfo converts by its id alone.
        /// </summary>
        public string ZoneIdWindowsToIana(TimeZoneInfo tzi)
        {
            return ZoneIdWindowsToIana(tzi.Id);
        }
        #endregion

        #region ZoneFromIana / ZoneFromWindows

        /// <summary>
        /// Null or empty means the server zone. Otherwise the IANA id is turned into a Windows id
        /// and the system zone is looked up by that id; an id with no Windows mapping gives null.
        /// </summary>
        public TimeZoneInfo ZoneFromIana(string ianaZoneId)
        {
            if (ianaZoneId.IsNullOrEmpty()) return TimeZoneInfo.Local;
            ianaZoneId = ianaZoneId.Trim();

            var winZoneId = this.ZoneIdIanaToWindows(ianaZoneId);
            if (winZoneId.IsNullOrEmpty()) return null;
            return this.ZoneFromWindows(winZoneId);
        }

        /// <summary>
        /// Empty gives the server zone; any other id goes straight to the system lookup, which
        /// throws for unknown ids.
        /// </summary>
        public TimeZoneInfo ZoneFromWindows(string windowsZoneId)
        {
            if (windowsZoneId.IsNullOrEmpty())
            {
                return TimeZoneInfo.Local;
            }

            return TimeZoneInfo.FindSystemTimeZoneById(windowsZoneId);
        }

        /// <summary>
        /// Provides Access to the NodaTime.TimeZones.TimeZones
        /// </summary>
        /// <param name="ianaZoneId"></param>
        /// <returns></returns>
        public NodaTime.DateTimeZone TimeZone(string ianaZoneId)
        {
            // Unlike ZoneFromIana, an empty id gives null here rather than the server zone, and
            // the NodaTime engine turns that null into DateTime.MinValue.
            if (ianaZoneId.IsNullOrEmpty())
            {
                return null;
            }

            ianaZoneId = ianaZoneId.Trim();

            var src = this.m_TZDB.m_Source;
            var ret = src.ForId(ianaZoneId);
            return ret;
        }
        #endregion

        #region Conversions between Time Zones
        #region engine
        /// <summary>
        /// Reflection name of the nested NodaTimeEngine class, where the plus sign separates the
        /// outer type from the nested one.
        /// </summary>
        private string m_DefaultEngine = "EVRIVIK.Common.TimeZoneConverter+NodaTimeEngine";
        private void InitEngine()
        {
            this.SetupEngine(this.m_DefaultEngine);
        }

        /// <summary>
        /// Type.GetType with a name lacking an assembly searches only the calling assembly and the
        /// core library. A name that does not resolve, or resolves to a type not derived from
        /// Engine, falls back to constDefaultEngine.
        /// </summary>
        public void SetupEngine(string engine)
        {
            var tengine = Type.GetType(engine);
            if (tengine == null)
            {
                SetupEngine(constDefaultEngine);
                return;
            }

            // CreateInstance needs a parameterless constructor, and the as-cast yields null for a
            // type that is not an Engine.
            var engCreated = Activator.CreateInstance(tengine) as TimeZoneConverter.Engine;
            if (engCreated == null)
            {
                this.SetupEngine(constDefaultEngine);
                return;
            }
            // The back-link lets the engine reach ZoneFromIana, TimeZone and ZoneIdWindowsToIana
            // on this instance.
            engCreated.Converter = this;
            this.m_Engine = engCreated;
        }
        /// <summary>
        /// Installs the engine as given without assigning its Converter link, so an engine that
        /// resolves zones must already have that link set.
        /// </summary>
        public void SetupEngine(Engine engine)
        {
            this.m_Engine = engine;
        }
        #endregion
        #region engine interface
        /// <summary>
        /// Conversion strategy: the string overloads take IANA ids, the TimeZoneInfo overloads take
        /// system zones, and server means TimeZoneInfo.Local.
        /// </summary>
        public abstract class Engine
        {
            internal TimeZoneConverter Converter = null;

            #region ConvertFromUtc / ConvertFromServer

            public abstract DateTime FromUtc(DateTime dtUtc, TimeZoneInfo tgtZone);
            public abstract DateTime FromUtc(DateTime dtUtc, string ianaZoneId);

            public abstract DateTime FromServer(DateTime dtServer, TimeZoneInfo tgtZone);
            public abstract DateTime FromServer(DateTime dtServer, string ianaZoneId);
            #endregion

            #region ConvertToUtc / ConvertToServer
            public abstract DateTime ToUtc(DateTime dtServer);
            public abstract DateTime ToUtc(DateTime dtLocal, TimeZoneInfo srcZone);
            public abstract DateTime ToUtc(DateTime dtLocal, string ianaZoneId);

            public abstract DateTime ToServer(DateTime dtLocal, TimeZoneInfo srcZone);
            public abstract DateTime ToServer(DateTime dtUtc);
            public abstract DateTime ToServer(DateTime dtLocal, string ianaZoneId);
            #endregion

            #region Convert
            public abstract DateTime Convert(DateTime dtSrc, string ianaZoneIdSrc, string ianaZoneIdTgt);
            public abstract DateTime Convert(DateTime dtSrc, TimeZoneInfo zoneSrc, TimeZoneInfo zoneTgt);
            #endregion
        }
        #endregion

        #region engine classes

        #region Windows engine
        /// <summary>
        /// Engine built only on TimeZoneInfo. IANA ids reach system zones through the Windows id
        /// mapping, and an empty id stands for the server zone.
        /// </summary>
        class WindowsEngine : TimeZoneConverter.Engine
        {
            public override DateTime FromUtc(DateTime dtUtc, TimeZoneInfo tgtZone)
            {
                // A Local-kind value is server time, so it goes through FromServer instead of
                // being read as UTC.
                if (dtUtc.Kind == DateTimeKind.Local)
                {
                    return FromServer(dtUtc, tgtZone);
                }

                if (tgtZone == null) return DateTime.MinValue;

                // ConvertTimeFromUtc reads Unspecified input as UTC and returns Unspecified for
                // zones other than UTC and the server zone; that result is relabelled Local, so
                // Local then marks tgtZone's wall time.
                var dt = TimeZoneInfo.ConvertTimeFromUtc(dtUtc, tgtZone);
                if (dt.Kind == DateTimeKind.Unspecified)
                {
                    dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                }
                return dt;
            }
            public override DateTime FromUtc(DateTime dtUtc, string ianaZoneId)
            {
                // An empty id converts to server time.
                if (ianaZoneId.IsNullOrEmpty()) return ToServer(dtUtc);
                var tzi = Converter.ZoneFromIana(ianaZoneId);
                if (tzi == null) return DateTime.MinValue;

                return FromUtc(dtUtc, tzi);
            }

            public override DateTime FromServer(DateTime dtServer, TimeZoneInfo tgtZone)
            {
                if (dtServer.Kind == DateTimeKind.Utc)
                {
                    return FromUtc(dtServer, tgtZone);
                }
                if (tgtZone == null) return DateTime.MinValue;

                // Any non-Utc Kind, Unspecified included, is read as server time before converting
                // to the target.
                var dt = ToUtc(dtServer);
                return FromUtc(dt, tgtZone);
            }
            public override DateTime FromServer(DateTime dtServer, string ianaZoneId)
            {
                // Without a target the value counts as server time already, so only a Utc-kind
                // input needs converting.
                if (ianaZoneId.IsNullOrEmpty())
                {
                    if (dtServer.Kind == DateTimeKind.Utc)
                    {
                        return ToServer(dtServer);
                    }
                    return dtServer;
                }
                var tzi = Converter.ZoneFromIana(ianaZoneId);
                if (tzi == null) return DateTime.MinValue;

                return FromServer(dtServer, tzi);
            }

            public override DateTime ToUtc(DateTime dtServer)
            {
                if (dtServer.Kind == DateTimeKind.Utc) return dtServer;

                return ToUtc(dtServer, TimeZoneInfo.Local);
            }
            public override DateTime ToUtc(DateTime dtLocal, TimeZoneInfo srcZone)
            {
                if (dtLocal.Kind == DateTimeKind.Utc) return dtLocal;

                // The Kind is cleared because ConvertTimeToUtc rejects a Local-kind value unless
                // srcZone is the server zone. A repeated wall time is read as standard time, and
                // one inside a skipped hour makes ConvertTimeToUtc throw.
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dtLocal, DateTimeKind.Unspecified), srcZone);
            }
            public override DateTime ToUtc(DateTime dtLocal, string ianaZoneId)
            {
                // An empty id reads the value as server time.
                if (ianaZoneId.IsNullOrEmpty()) return ToUtc(dtLocal);

                var tzi = Converter.ZoneFromIana(ianaZoneId);
                if (tzi == null) return DateTime.MinValue;

                return ToUtc(dtLocal, tzi);
            }

            public override DateTime ToServer(DateTime dtLocal, TimeZoneInfo srcZone)
            {
                // A UTC input skips the source zone.
                if (dtLocal.Kind == DateTimeKind.Utc) return ToServer(dtLocal);

                var dtUtc = ToUtc(dtLocal, srcZone);
                return ToServer(dtUtc);
            }
            public override DateTime ToServer(DateTime dtUtc)
            {
                // A Local-kind value is taken as server time already; Unspecified is treated as
                // UTC.
                if (dtUtc.Kind == DateTimeKind.Local) return dtUtc;

                return FromUtc(dtUtc, TimeZoneInfo.Local);
            }
            public override DateTime ToServer(DateTime dtLocal, string ianaZoneId)
            {
                // Without a source zone the value is returned unchanged whatever its Kind, unlike
                // FromServer with an empty id, which converts a Utc-kind input.
                if (ianaZoneId.IsNullOrEmpty())
                {
                    return dtLocal;
                }
                var tzi = Converter.ZoneFromIana(ianaZoneId);
                if (tzi == null) return DateTime.MinValue;

                return ToServer(dtLocal, tzi);
            }

            /// <summary>
            /// Every conversion between two zones passes through UTC.
            /// </summary>
            public override DateTime Convert(DateTime dtSrc, string ianaZoneIdSrc, string ianaZoneIdTgt)
            {
                var dtUtc = ToUtc(dtSrc, ianaZoneIdSrc);
                return FromUtc(dtUtc, ianaZoneIdTgt);
            }
            public override DateTime Convert(DateTime dtSrc, TimeZoneInfo zoneSrc, TimeZoneInfo zoneTgt)
            {
                var dtUtc = ToUtc(dtSrc, zoneSrc);
                return FromUtc(dtUtc, zoneTgt);
            }
        }

        #endregion Windows engine

        #region NodaTime engine
        /// <summary>
        /// Engine built on NodaTime zones looked up by IANA id. TimeZoneInfo arguments are mapped
        /// to IANA ids first, and an empty id gives DateTime.MinValue instead of the server zone.
        /// </summary>
        class NodaTimeEngine : TimeZoneConverter.Engine
        {
            /// <summary>
            /// Converts from UTC to the target time zone
            /// </summary>
            /// <param name="dtUtc"></param>
            /// <param name="tgtZone"></param>
            public override DateTime FromUtc(DateTime dtUtc, TimeZoneInfo tgtZone)
            {
                // A zone without a primary mapping yields a null id, which ends in
                // DateTime.MinValue.
                return this.FromUtc(dtUtc, Converter.ZoneIdWindowsToIana(tgtZone));
            }
            public override DateTime FromUtc(DateTime dtUtc, string ianaZoneId)
            {
                // it should not be a local value, as GMT is the server time view of the world
                if (dtUtc.Kind == DateTimeKind.Local)
                {
                    return FromServer(dtUtc, ianaZoneId);
                }
                // Kind = DateTimeKind.Unspecified is treated as a Utc data, thus, handled OK by NodaTime

                if (dtUtc.Kind == DateTimeKind.Unspecified)
                {
                    // Instant.FromDateTimeUtc accepts only Utc-kind values, so the value is
                    // relabelled, not shifted.
                    dtUtc = DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc);
                }

                var zone = Converter.TimeZone(ianaZoneId);
                if (zone == null) return DateTime.MinValue;

                // Example: 12:00 Utc in a zone at UTC+2 at that instant gives 14:00 with Kind
                // Local. The offset comes from the zone's rules for that instant, so daylight
                // saving is included.
                DateTime res = DateTime.SpecifyKind(Instant.FromDateTimeUtc(dtUtc).InZone(zone).ToDateTimeUnspecified(), DateTimeKind.Local);
                return res;
            }

            /// <summary>
            /// Converts from the server time zone to the target time zone
            /// </summary>
            /// <param name="dtServer"></param>
            /// <param name="tgtZone"></param>
            public override DateTime FromServer(DateTime dtServer, TimeZoneInfo tgtZone)
            {
                // Any non-Utc Kind is read in the server zone through TimeZoneInfo before NodaTime
                // takes over.
                var dtUtc = ToUtc(dtServer);

                return this.FromUtc(dtUtc, Converter.ZoneIdWindowsToIana(tgtZone));
            }

            public override DateTime FromServer(DateTime dtServer, string ianaZoneId)
            {
                var dtUtc = ToUtc(dtServer);

                return this.FromUtc(dtUtc, ianaZoneId);
            }

            public override DateTime ToUtc(DateTime dtServer)
            {
                if (dtServer.Kind == DateTimeKind.Utc) return dtServer;

                return ToUtc(dtServer, TimeZoneInfo.Local);
            }
            /// <summary>
            /// This overload, and so Convert with TimeZoneInfo zones, reads the source through
            /// TimeZoneInfo. A wall time in a skipped hour therefore throws here instead of
            /// shifting forward as in the IANA overload.
            /// </summary>
            public override DateTime ToUtc(DateTime dtLocal, TimeZoneInfo srcZone)
            {
                if (dtLocal.Kind == DateTimeKind.Utc) return dtLocal;

                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dtLocal, DateTimeKind.Unspecified), srcZone);
            }
            public override DateTime ToUtc(DateTime dtLocal, string ianaZoneId)
            {
                if (dtLocal.Kind == DateTimeKind.Utc) return dtLocal;

                if (dtLocal.Kind == DateTimeKind.Unspecified)
                {
                    dtLocal = DateTime.SpecifyKind(dtLocal, DateTimeKind.Local);
                }

                // An empty id gives a null zone here and thus DateTime.MinValue; it is not read as
                // server time.
                var zone = Converter.TimeZone(ianaZoneId);
                if (zone == null) return DateTime.MinValue;

                // A wall time repeated at the daylight-saving end reads as standard time (the later
                // one), as TimeZoneInfo does; one skipped in the spring gap moves forward by the gap.
                return LocalDateTime.FromDateTime(dtLocal).InZone(zone, Resolvers.CreateMappingResolver(Resolvers.ReturnLater, Resolvers.ReturnForwardShifted)).ToDateTimeUtc();
            }

            /// <summary>
            /// Goes through the IANA overload, so the source wall time is resolved by NodaTime and
            /// its gap and overlap rules.
            /// </summary>
            public override DateTime ToServer(DateTime dtLocal, TimeZoneInfo srcZone)
            {
                var ianaZoneId = Converter.ZoneIdWindowsToIana(srcZone);
                return ToServer(dtLocal, ianaZoneId);
            }

            public override DateTime ToServer(DateTime dtUtc)
            {
                if (dtUtc.Kind == DateTimeKind.Local) return dtUtc;
                // Unspecified input is treated as UTC; the result is labelled Local as server
                // time.
                var dtServer = TimeZoneInfo.ConvertTimeFromUtc(dtUtc, TimeZoneInfo.Local);
                return DateTime.SpecifyKind(dtServer, DateTimeKind.Local);
            }

            public override DateTime ToServer(DateTime dtLocal, string ianaZoneId)
            {
                var dtUtc = ToUtc(dtLocal, ianaZoneId);
                return ToServer(dtUtc);
            }

            public override DateTime Convert(DateTime dtSrc, string ianaZoneIdSrc, string ianaZoneIdTgt)
            {
                var dtUtc = ToUtc(dtSrc, ianaZoneIdSrc);
                return FromUtc(dtUtc, ianaZoneIdTgt);
            }
            /// <summary>
            /// Mixes the two libraries: the source is read by TimeZoneInfo, and the target by
            /// NodaTime after mapping to an IANA id.
            /// </summary>
            public override DateTime Convert(DateTime dtSrc, TimeZoneInfo zoneSrc, TimeZoneInfo zoneTgt)
            {
                var dtUtc = ToUtc(dtSrc, zoneSrc);
                return FromUtc(dtUtc, zoneTgt);
            }
        }

        #endregion NodaTime engine
        #endregion engine classes


        /// <summary>
        /// Every Convert* method below forwards to this engine.
        /// </summary>
        private TimeZoneConverter.Engine m_Engine = null;
        /// <summary>
        /// Fallback used by SetupEngine(string) when a requested name cannot be created.
        /// </summary>
        private const string constDefaultEngine = "EVRIVIK.Common.TimeZoneConverter+NodaTimeEngine";

        /// <summary>
        /// Returns the engine itself, not this converter.
        /// </summary>
        public Engine Converter => this.m_Engine;
        /// <summary>
        /// Each Convert* overload passes its arguments unchanged to the engine method of the same
        /// shape.
        /// </summary>
        public DateTime ConvertFromUtc(DateTime dtUtc, TimeZoneInfo tgtZone)
        {
            return this.m_Engine.FromUtc(dtUtc, tgtZone);
        }

        public DateTime ConvertFromUtc(DateTime dtUtc, string ianaZoneId)
        {
            return this.m_Engine.FromUtc(dtUtc, ianaZoneId);
        }
        public DateTime ConvertFromServer(DateTime dtServer, TimeZoneInfo tgtZone)
        {
            return this.m_Engine.FromServer(dtServer, tgtZone);
        }

        public DateTime ConvertFromServer(DateTime dtServer, string ianaZoneId)
        {
            return this.m_Engine.FromServer(dtServer, ianaZoneId);
        }
        public DateTime ConvertToUtc(DateTime dtServer)
        {
            return this.m_Engine.ToUtc(dtServer);
        }
        public DateTime ConvertToUtc(DateTime dtLocal, TimeZoneInfo srcZone)
        {
            return this.m_Engine.ToUtc(dtLocal, srcZone);
        }

        public DateTime ConvertToUtc(DateTime dtLocal, string ianaZoneId)
        {
            return this.m_Engine.ToUtc(dtLocal, ianaZoneId);
        }


        public DateTime ConvertToServer(DateTime dtLocal, TimeZoneInfo srcZone)
        {
            return this.m_Engine.ToServer(dtLocal, srcZone);
        }
        public DateTime ConvertToServer(DateTime dtUtc)
        {
            return this.m_Engine.ToServer(dtUtc);
        }

        public DateTime ConvertToServer(DateTime dtLocal, string ianaZoneId)
        {
            return this.m_Engine.ToServer(dtLocal, ianaZoneId);
        }


        public DateTime Convert(DateTime dtSrc, string ianaZoneIdSrc, string ianaZoneIdTgt)
        {
            return this.m_Engine.Convert(dtSrc, ianaZoneIdSrc, ianaZoneIdTgt);
        }

        public DateTime Convert(DateTime dtSrc, TimeZoneInfo zoneSrc, TimeZoneInfo zoneTgt)
        {
            return this.m_Engine.Convert(dtSrc, zoneSrc, zoneTgt);
        }
        #endregion Conversions between Time Zones
    }
}
