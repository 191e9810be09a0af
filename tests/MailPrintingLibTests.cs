/*
 * Runs xUnit tests of the printing library: page list parsing and its text form, settings read
 * from XML, task equality by Guid, and the processor's cancel and failure paths. The processor
 * tests run Start on a thread of their own through RunProcessor. It counts AfterPrint and
 * PrintError events to know when to call Stop. FakeTask counts its prints and can throw a chosen
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingLib.Html;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The printing library's rules: page ranges, settings from XML, task equality and the
    /// processor's branches.
    /// </summary>
    public class MailPrintingLibTests
    {
        [Theory]
        [InlineData("ALL", "ALL")]
        [InlineData("1-3,5", "1-3,5")]
        [InlineData(" 2 , 4-4 ", "2,4")]
        public void PagesCollection_ParsesAllAndRanges(string pages, string text)
        {
            Assert.Equal(text, PrintingSettings.PagesCollection.Parse(pages).ToString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("0")]
        [InlineData("3-1")]
        [InlineData("1-2-3")]
        [InlineData("1,,2")]
        [InlineData("-2")]
        [InlineData("a")]
        public void PagesCollection_RejectsMalformedRanges(string pages)
        {
            Assert.Throws<FormatException>(() => PrintingSettings.PagesCollection.Parse(pages));
        }

        [Fact]
        public void PrintingSettings_FromXml_ReadsAttributesKeepsDefaultsAndLeavesReaderOnElement()
        {
            var reader = XmlReader.Create(new StringReader("<PrintingSettings copies='3' orientation='Landscape' topMargin='7' />"));
            // MoveToContent puts the reader on the element, as FromXml expects. The first assert
            // then checks the reader did not move away.
            reader.MoveToContent();
            var settings = PrintingSettings.FromXml(reader);

            Assert.Equal("PrintingSettings", reader.Name);
            Assert.Equal(3, settings.Copies);
            Assert.Equal(PrintingSettings.PrintOrientation.Landscape, settings.Orientation);
            Assert.Equal(7, settings.TopMargin);
            Assert.True(settings.Pages.IsAll);

            // This reader is passed without MoveToContent, and the asserts expect only default
            // values from it.
            var defaults = PrintingSettings.FromXml(XmlReader.Create(new StringReader("<PrintingSettings />")));
            Assert.Equal(1, defaults.Copies);
            Assert.Equal(PrintingSettings.PrintOrientation.Portrait, defaults.Orientation);
            // ToString feeds the task's Guid, so settings that differ in one margin differ there too.
            Assert.Equal(new PrintingSettings().ToString(), defaults.ToString());
            Assert.NotEqual(new PrintingSettings {RightMargin = 1}.ToString(), defaults.ToString());
        }

        [Fact]
        public void Tasks_AreEqualByGuid()
        {
            var guid = Guid.NewGuid();
            // The names and documents differ but the Guid is shared, so equality and hash codes
            // should follow the Guid alone.
            var task = new HtmlPrintingTask("a", new SimpleTextDocument("x"), guid);
            var same = new HtmlPrintingTask("b", new SimpleTextDocument("y"), guid);

            Assert.Equal(task, same);
            Assert.Equal(task.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(task, new HtmlPrintingTask("a", new SimpleTextDocument("x"), Guid.NewGuid()));
        }

        [Fact]
        public void Processor_RequeuesCancelledTask_UntilBeforePrintLetsItPass()
        {
            var task = new FakeTask(null);
            int beforePrint = 0;
            var processor = new PrintingTaskProcessor();
            // The handler cancels the first two calls and lets the third through. Each cancel
            // queues the task again with up to a second's pause, so the run takes about two
            // seconds.
            processor.BeforePrint += (s, e) => e.Cancel = ++beforePrint < 3;

            // A count of 1 is enough because cancellations raise neither AfterPrint nor
            // PrintError.
            var events = RunProcessor(processor, 1, task);

            Assert.Equal(3, beforePrint);
            Assert.Equal(1, task.Prints);
            Assert.Equal(new[] {"AfterPrint"}, events);
        }

        [Fact]
        public void Processor_FailedTask_LogsErrorRaisesPrintErrorAndGoesOn()
        {
            var failing = new FakeTask(new InvalidOperationException("paper jam"));
            var next = new FakeTask(null);
            // TempFilesPath is set only to give a distinct settings object that the container can
            // be checked against.
            var settings = new CommonTaskSettings {TempFilesPath = "/tmp"};
            var processor = new PrintingTaskProcessor();
            processor.InitCommonSettings(settings);
            var errors = new List<string>();
            processor.Log += (s, e) =>
                                 {
                                     if (e.LogType == LogType.Error)
                                         errors.Add(e.LogMessage);
                                 };

            // The two completions awaited are the failing task's PrintError and the next task's
            // AfterPrint, which shows the queue goes on after a failure.
            var events = RunProcessor(processor, 2, failing, next);

            Assert.Equal(new[] {"PrintError", "AfterPrint"}, events);
            Assert.Equal(PrintingTaskStatus.Failed, failing.Status);
            Assert.Equal(PrintingTaskStatus.Printed, next.Status);
            // The failure is logged exactly once as an error carrying the exception's message.
            Assert.Contains("paper jam", Assert.Single(errors));
            // The failing task had no container, so the processor attached one that reads the
            // common settings.
            Assert.Same(settings, failing.Container.CommonTaskSettings);
        }

        /// <summary>
        /// Runs the processor on a thread of its own until it has completed count tasks, and lists
        /// its AfterPrint and PrintError events.
        /// </summary>
        private static List<string> RunProcessor(PrintingTaskProcessor processor, int count, params IPrintingTask[] tasks)
        {
            var events = new List<string>();
            var done = new CountdownEvent(count);
            // Every finished task raises one of these two events, so each signals the countdown
            // once.
            processor.AfterPrint += (s, e) => { events.Add("AfterPrint"); done.Signal(); };
            processor.PrintError += (s, e) => { events.Add("PrintError"); done.Signal(); };
            var thread = new Thread(processor.Start);
            // The worker starts before tasks are queued. Start checks the queue count before
            // waiting, so the order in which these run does not matter.
            thread.Start();
            foreach (var task in tasks)
                processor.AddTaskToQueue(task);
            // The twenty-second limit keeps a hung processor from blocking the run. After Stop,
            // the join checks that Start returned within five seconds.
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            processor.Stop();
            Assert.True(thread.Join(TimeSpan.FromSeconds(5)));
            return events;
        }

        private class FakeTask : PrintingTaskBase
        {
            private readonly Exception m_error;

            /// <summary>
            /// Every fake gets a fresh Guid, so two fakes never compare equal.
            /// </summary>
            public FakeTask(Exception error) : base("fake", new SimpleTextDocument(""), Guid.NewGuid())
            {
                m_error = error;
            }

            public int Prints { get; private set; }

            public override void Print()
            {
                // The count is taken before throwing, so a failing print still counts.
                Prints++;
                if (m_error != null)
                    throw m_error;
            }
        }
    }
}
