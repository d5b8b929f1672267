using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;
using EVRIVIK.Logging.Output;
using Xunit;
using XmlLogWriter = EVRIVIK.Logging.Output.XmlWriter;

namespace DaltaLio.Tests.EVRIVIK
{
    public class LoggingTests : IDisposable
    {
        private readonly string m_File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".run.log.xml");

        public void Dispose()
        {
            if (File.Exists(m_File)) File.Delete(m_File);
        }

        /// <summary>
        /// The channel as product 023's ExecutionReport makes it: a thread-safe XML file target.
        /// </summary>
        private LoggingChannel OpenXmlChannel()
        {
            LoggingChannel channel = new LoggingChannel();
            channel.InitPrimaryTarget(m_File, true, LogFileType.Xml);
            channel.Start();
            return channel;
        }

        [Fact]
        public void XmlChannel_EntriesAreReadBackByToDataSet()
        {
            using (LoggingChannel channel = OpenXmlChannel())
            {
                LoggingChannel.Buffer buffer = channel.AllocateBuffer(LoggingLevel.Information, "Merge Controller", "Merge process finished.", "", "");
                buffer.Builder.Append("Execution time: 00:00:01");
                buffer.Commit();
                channel.Write(LoggingLevel.Warning, "Contacts", "Row 3 skipped", "");
                channel.Stop();
            }

            LogData ds = XmlLogWriter.ToDataSet(m_File);

            Assert.Equal(2, ds.LogEntry.Rows.Count);
            LogData.LogEntryRow first = ds.LogEntry[0];
            Assert.Equal("Information", first.Level);
            Assert.Equal((int)LoggingLevel.Information, first.LevelNumeric);
            Assert.Equal("Merge Controller", first.Category);
            Assert.Equal("Merge process finished.", first.Subject);
            Assert.Equal("Execution time: 00:00:01", first.Details);
            Assert.False(first.XMLDetails);
            Assert.Equal("Warning", ds.LogEntry[1].Level);
            Assert.Equal("Row 3 skipped", ds.LogEntry[1].Subject);
            Assert.True(ds.LogEntry[1].RequestCounter > first.RequestCounter);
        }

        [Fact]
        public void XmlDetails_AreEmbeddedAsElements()
        {
            XmlDocument profile = new XmlDocument();
            profile.LoadXml("<Profile name='Contacts'><Source type='CSV'/></Profile>");
            using (LoggingChannel channel = OpenXmlChannel())
            {
                LoggingChannel.Buffer buffer = channel.AllocateBuffer(LoggingLevel.Information, "Merge Controller", "Merge process started.", "", "");
                buffer.AppendXML(profile);
                buffer.Commit();
                channel.Stop();
            }

            XmlDocument log = new XmlDocument();
            log.Load(m_File);
            Assert.True(XmlLogWriter.ToDataSet(log).LogEntry[0].XMLDetails);

            XmlDocument embedded = XmlLogWriter.EmbedXMLDetails(log);

            Assert.NotNull(embedded);
            XmlElement source = (XmlElement)embedded.SelectSingleNode("/xmlLog/LogEntry/Details/Profile[@name='Contacts']/Source");
            Assert.NotNull(source);
            Assert.Equal("CSV", source.GetAttribute("type"));
        }

        private class ImportFailedException : Exception
        {
            public ImportFailedException(string message, Exception inner) : base(message, inner) { }
        }

        [Fact]
        public void ExceptionTrace_GoesToTheChannelRegisteredForItsType()
        {
            Exception ex = new ImportFailedException("Import failed", new FormatException("Bad date in row 3"));
            using (LoggingChannel channel = OpenXmlChannel())
            {
                ExceptionInstrumentation.RegisterException(typeof(ImportFailedException), channel);
                try
                {
                    ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Messages);
                }
                finally
                {
                    ExceptionInstrumentation.UnregisterException(typeof(ImportFailedException));
                }
                channel.Stop();
            }

            LogData ds = XmlLogWriter.ToDataSet(m_File);

            Assert.Equal(1, ds.LogEntry.Rows.Count);
            LogData.LogEntryRow entry = ds.LogEntry[0];
            Assert.Equal("Exception", entry.Level);
            Assert.Equal("Import failed", entry.Subject);
            Assert.Contains(typeof(ImportFailedException).FullName, entry.Category);
            Assert.Contains("Level 000: Import failed", entry.Details);
            Assert.Contains("Level 001: Bad date in row 3 (System.FormatException)", entry.Details);
        }

        [Fact]
        public void ExceptionDump_FullScopeHoldsRawTextAndVitalInformation()
        {
            Exception ex;
            try { throw new InvalidOperationException("Profile cannot be loaded"); }
            catch (Exception caught) { ex = caught; }

            string dump = ExceptionInstrumentation.Dump(ex);

            Assert.Contains("Level 000: Profile cannot be loaded (System.InvalidOperationException)", dump);
            Assert.Contains("at DaltaLio.Tests.EVRIVIK.LoggingTests", dump);
            Assert.Contains("Vital Information:", dump);
            Assert.DoesNotContain("Vital Information:", ExceptionInstrumentation.Dump(ex, ExceptionInstrumentation.TraceDetails.Shallow));
        }

        [Fact]
        public void ExceptionDetails_AnAddedEntryStaysApartFromTheGivenDetails()
        {
            InstrumentedException ex = new InstrumentedException("Row cannot be imported", "Row=3");
            ex.AddAdditionalDetailsEntry("Column", "Phone");

            Assert.Equal("3", ex.GetValue("Row").ToString());
            Assert.Equal("Phone", ex.GetValue("Column").ToString());
        }

        // Reloading and observed sequences: a failing source reaches the consumer.
        private class SourceDownReload : ReloadableObject
        {
            protected override void _Reload(object state) { throw new IOException("Source unavailable"); }
        }

        [Fact]
        public void Reloadable_FailedFirstTimedReloadIsReportedToWaiters()
        {
            using (SourceDownReload reloadable = new SourceDownReload())
            {
                Task wait = Task.Run(() => reloadable.WaitUntilFirstReload());
                AggregateException ex = Assert.Throws<AggregateException>(() => wait.Wait(TimeSpan.FromSeconds(10)));
                Assert.IsType<ApplicationException>(ex.InnerException);
                Assert.False(reloadable.FirstReloadComplete);
            }
        }

        private class FailingSource : IObservable<int>
        {
            public IDisposable Subscribe(IObserver<int> observer)
            {
                observer.OnNext(1);
                observer.OnNext(2);
                observer.OnError(new IOException("Connection lost"));
                return null;
            }
        }

        [Fact]
        public void ObservableEnumerable_SourceErrorIsThrownAfterTheQueuedValues()
        {
            List<int> values = new List<int>();
            ObservableEnumerable<int> sequence = new ObservableEnumerable<int>();
            sequence.BeginObserving(new FailingSource());

            Assert.Throws<IOException>(() => { foreach (int value in sequence) values.Add(value); });
            Assert.Equal(new[] { 1, 2 }, values);
        }

        private class CompletingSource : IObservable<int>
        {
            public IDisposable Subscribe(IObserver<int> observer)
            {
                observer.OnNext(1);
                observer.OnCompleted();
                return null;
            }
        }

        [Fact]
        public void ObserverAdapter_WithOnlyAValueHandlerIsMarkedCompleteWhenTheSourceEnds()
        {
            List<object> values = new List<object>();
            using (ObserverAdapter adapter = new ObserverAdapter(values.Add))
            {
                adapter.BeginObserving(new CompletingSource());
                Assert.True(adapter.IsComplete);
                Assert.Equal(new object[] { 1 }, values);
            }
        }
    }
}
