/*
 * xUnit tests that drive AsioWrapper in the order a program uses it: listing and loading drivers,
 * setting up the device, sizing pages, acquiring, and reporting errors. The expected values fix
 * the device: two drivers, with two input channels on driver 0 and four on driver 1. Each channel
 * delivers a sine whose frequency grows with its index. The acquisition test shares the
 * WaitForPage helper to poll for each page.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Asio4Net;
using Xunit;

// The wrapper keeps its state in static fields and the native library is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Asio4Net.Tests
{
    /// <summary>
    /// Runs each job of AsioWrapper as a program calls it, against the stand-in in stubs/.
    /// </summary>
    public class AsioWrapperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with its own Initialize
        /// call; its result is not checked here.
        /// </summary>
        public AsioWrapperTests()
        {
            AsioWrapper.ASIO4NETInitialize(0, 0);
        }

        [Fact]
        public void InitializeCountsDriversAndExitEndsTheMeasurement()
        {
            Assert.True(AsioWrapper.ASIO4NETLoadDriver(0));
            Assert.True(AsioWrapper.ASIO4NETInitDataBuffers(1024));
            Assert.True(AsioWrapper.ASIO4NETMeasurementStart());
            Assert.True(AsioWrapper.ASIO4NETMeasurementRunning());

            // Exit must also end a running measurement, and Initialize must work again afterwards
            // and report both drivers.
            AsioWrapper.ASIO4NETExit();

            Assert.False(AsioWrapper.ASIO4NETMeasurementRunning());
            Assert.Equal(2u, AsioWrapper.ASIO4NETInitialize(0, 0));
        }

        [Fact]
        public void DriversAreListedAndLoaded()
        {
            String sFirst = AsioWrapper.ASIO4NETGetDriverName(0);
            String sSecond = AsioWrapper.ASIO4NETGetDriverName(1);
            Assert.NotEqual("", sFirst);
            Assert.NotEqual("", sSecond);
            Assert.NotEqual(sFirst, sSecond);
            // Index 2 is one past the two drivers, so it yields an empty name and a last error
            // naming that index.
            Assert.Equal("", AsioWrapper.ASIO4NETGetDriverName(2));
            Assert.Contains("no driver 2", AsioWrapper.ASIO4NETGetLastError());

            Assert.False(AsioWrapper.ASIO4NETLoadDriver(2));
            Assert.True(AsioWrapper.ASIO4NETLoadDriver(1));
            // The info text is expected to begin with the loaded driver's name.
            Assert.StartsWith(sSecond, AsioWrapper.ASIO4NETGetDriverInfoA());
            Assert.Equal(4u, AsioWrapper.ASIO4NETGetNumberChannelsAI());
        }

        [Fact]
        public void DeviceIsSetUp()
        {
            Assert.True(AsioWrapper.ASIO4NETLoadDriver(0));
            Assert.Equal(2u, AsioWrapper.ASIO4NETGetNumberChannelsAI());
            Assert.True(AsioWrapper.ASIO4NETIsSampleRateAllowed(44100));
            Assert.False(AsioWrapper.ASIO4NETIsSampleRateAllowed(12345));
            Assert.True(AsioWrapper.ASIO4NETSetSampleRate(96000));
            Assert.False(AsioWrapper.ASIO4NETSetSampleRate(12345));
            Assert.True(AsioWrapper.ASIO4NETSetBufferSize(512));
            Assert.False(AsioWrapper.ASIO4NETSetBufferSize(16));
            // The info text reflects the rate and buffer size just set; the rejected 12345 Hz and
            // 16 samples left them unchanged.
            Assert.Contains("96000 Hz, 512 samples", AsioWrapper.ASIO4NETGetDriverInfoA());
            Assert.True(AsioWrapper.ASIO4NETSetFullScale(1, 0.5));
            // Driver 0 has channels 0 and 1, so channel 2 is out of range.
            Assert.False(AsioWrapper.ASIO4NETSetFullScale(2, 0.5));
            Assert.True(AsioWrapper.ASIO4NETControlPanel());
        }

        [Fact]
        public void PageLengthIsAWholeNumberOfBlocks()
        {
            Assert.True(AsioWrapper.ASIO4NETLoadDriver(0));

            // A request is rounded up to whole blocks: 1000 gives 1024, while 512 already fits and
            // is kept.
            Assert.True(AsioWrapper.ASIO4NETInitDataBuffers(1000));
            Assert.Equal(1024u, AsioWrapper.ASIO4NETGetBufferSize());
            Assert.True(AsioWrapper.ASIO4NETInitDataBuffers(512));
            Assert.Equal(512u, AsioWrapper.ASIO4NETGetBufferSize());
        }

        [Fact]
        public void AcquisitionDeliversContinuousPagesOfEveryChannel()
        {
            const int nPageLength = 4096;
            Assert.True(AsioWrapper.ASIO4NETLoadDriver(1));
            Assert.True(AsioWrapper.ASIO4NETSetFullScale(1, 0.5));
            Assert.True(AsioWrapper.ASIO4NETInitDataBuffers(nPageLength));
            Assert.True(AsioWrapper.ASIO4NETMeasurementStart());
            Assert.True(AsioWrapper.ASIO4NETMeasurementRunning());

            Double[] adPage = new Double[nPageLength];
            for (int nPage = 0; nPage < 2; nPage++)
            {
                Assert.True(WaitForPage());

                for (UInt32 uChan = 0; uChan < 4; uChan++)
                {
                    // Prefilling with NaN makes any sample the wrapper leaves unwritten fail the
                    // check, since Math.Max returns NaN and NaN < 1e-9 is false.
                    Array.Fill(adPage, Double.NaN);
                    AsioWrapper.ASIO4NETFillDataArray(ref adPage, uChan);
                    Double dFullScale = (uChan == 1 ? 0.5 : 1.0);
                    Double dMaxError = 0;
                    for (int i = 0; i < nPageLength; i++)
                    {
                        // Channel c is a sine at 1000·(c+1) Hz sampled at 48000 Hz, and the sample
                        // index runs on across pages. For example, page 1, sample 0 of channel 0
                        // is sin(2π·1000·4096/48000) = sin(2π·85.333…) ≈ 0.866.
                        Double dExpected = dFullScale * Math.Sin(2.0 * Math.PI * 1000.0 * (uChan + 1) * (nPage * nPageLength + i) / 48000.0);
                        dMaxError = Math.Max(dMaxError, Math.Abs(adPage[i] - dExpected));
                    }
                    Assert.True(dMaxError < 1e-9, String.Format("page {0} chan {1} is off by {2}", nPage, uChan, dMaxError));
                }
                AsioWrapper.ASIO4NETReleaseData();
            }

            // A page held past the callback's 1000 ms wait costs blocks, not the acquisition.
            Assert.True(WaitForPage());
            Thread.Sleep(2000);
            AsioWrapper.ASIO4NETReleaseData();
            // Each of the next two pages must still arrive within WaitForPage's 2000 ms, which
            // shows the acquisition survived the held page.
            for (int nPage = 0; nPage < 2; nPage++)
            {
                Assert.True(WaitForPage(), String.Format("no page {0} after the held page", nPage));
                AsioWrapper.ASIO4NETReleaseData();
            }

            Double[] adUntouched = { 7.0, 7.0, 7.0, 7.0, 7.0 };
            // Channel 4 is past driver 1's four channels; the array must come back untouched.
            AsioWrapper.ASIO4NETFillDataArray(ref adUntouched, 4);
            Assert.All(adUntouched, d => Assert.Equal(7.0, d));

            Assert.True(AsioWrapper.ASIO4NETMeasurementStop());
            Assert.False(AsioWrapper.ASIO4NETMeasurementRunning());
        }

        /// <summary>
        /// Polls every millisecond for up to 2000 ms. The last check is taken again, so a page
        /// arriving just at the timeout still counts.
        /// </summary>
        private static Boolean WaitForPage()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!AsioWrapper.ASIO4NETDataAvailable() && watch.ElapsedMilliseconds < 2000)
                Thread.Sleep(1);
            return AsioWrapper.ASIO4NETDataAvailable();
        }

        [Fact]
        public void FailuresAreReportedUntilCleared()
        {
            // This test loads no driver, so starting fails; the message stays in the last error
            // until ClearLastError empties it.
            Assert.False(AsioWrapper.ASIO4NETMeasurementStart());
            Assert.Contains("no driver loaded", AsioWrapper.ASIO4NETGetLastError());

            AsioWrapper.ASIO4NETClearLastError();

            Assert.Equal("", AsioWrapper.ASIO4NETGetLastError());
        }
    }
}
