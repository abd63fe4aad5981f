/*
 * Tests three OPCUtils helpers: a log event recorder with a fixed capacity, a watchdog that raises
 * an event when not retriggered in time, and a hex dump formatter. The watchdog test uses real
 * sleeps around a 1000 ms interval, so its timings matter.
 */
using System;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Core;
using NorsaVex.OPCServer.OPCUtils;
using Xunit;

// The parts share process-wide state (log4net's repository, the registry path, TCP ports): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorsaVex.OPCServer.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void FlightRecorderKeepsTheNewestEventsAndRaisesEachOne()
        {
            // With capacity 3, five events leave only the last three, yet the appended event fires
            // for all five.
            var recorder = new FlightRecorder(3u);
            var raised = 0;
            recorder.OnAppendedToLog += e => raised++;
            var log = LogManager.GetLogger("FlightRecorderTest");
            // A log config loaded later (as each part's Logger does) empties the root's appenders.
            var config = new System.Xml.XmlDocument();
            config.LoadXml("<log4net><root><level value=\"ALL\" /></root></log4net>");
            log4net.Config.XmlConfigurator.Configure(config.DocumentElement);

            for (var i = 1; i <= 5; i++)
            {
                log.Info("event " + i);
            }

            var messages = recorder.LogEvents.Cast<LoggingEvent>().Select(e => e.RenderedMessage).ToArray();
            Assert.Equal(new[] { "event 3", "event 4", "event 5" }, messages);
            Assert.Equal(5, raised);
            recorder.ClearEventBuffer();
            Assert.Equal(0, recorder.NoOfLogEvents);
        }

        [Fact]
        public void WatchdogBarksOnceUnlessStoppedOrTriggered()
        {
            var barks = 0;
            using (var watchdog = new Watchdog("test", 1000))
            {
                watchdog.OnBowWow += (s, e) => Interlocked.Increment(ref barks);

                watchdog.start();
                watchdog.stop();
                // At 1300 ms the 1000 ms interval has passed, so a bark here would mean stop had
                // not cancelled it.
                Thread.Sleep(1300);
                Assert.Equal(0, barks);

                watchdog.start();
                Thread.Sleep(500);
                // Triggering at 500 ms restarts the countdown, so nothing fires 700 ms later; the
                // one bark comes by 1700 ms after the trigger.
                watchdog.trigger();
                Thread.Sleep(700);
                Assert.Equal(0, barks);
                Thread.Sleep(1000);
                Assert.Equal(1, barks);
                // No second bark shows the event fires once rather than repeating.
                Thread.Sleep(1200);
                Assert.Equal(1, barks);
            }
        }

        [Fact]
        public void DumpConverterWritesHeaderOffsetBytesAndAscii()
        {
            var nl = Environment.NewLine;

            var dump = DumpConverter.Convert(new byte[] { 0x41, 0x42, 0x07 }, 4);

            // The missing fourth byte is padded so the ASCII column lines up, and 0x07 shows as a
            // dot.
            Assert.Equal("Offset(h)  00 01 02 03" + nl + "00000000   41 42 07    " + "   AB." + nl, dump);
            Assert.Equal("<null>", DumpConverter.Convert(null));
        }
    }
}
