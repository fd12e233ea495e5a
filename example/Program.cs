/*
 * Lists the ASIO drivers, loads the one chosen by the first argument, sets its sample rate and
 * page length, then reads three pages, each for every input channel. The calls follow a fixed
 * order: Initialize, LoadDriver, SetSampleRate, InitDataBuffers, MeasurementStart, then per page
 * DataAvailable, FillDataArray and ReleaseData, and finally MeasurementStop and Exit. All state
 * lives inside AsioWrapper. Every failed step goes through Fail, which prints the wrapper's last
 * error, tears the wrapper down and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Asio4Net.Example
{
    /// <summary>
    /// Acquires three pages from an ASIO driver through AsioWrapper and prints each channel's
    /// minimum and maximum. Arguments: [driver index] [sample rate] [page length].
    /// </summary>
    public static class Program
    {
        public static int Main(String[] asArgs)
        {
            // Missing arguments fall back to driver 0, 48000 Hz and 1000 samples; a non-numeric
            // argument makes Parse throw before any wrapper call.
            UInt32 uDriver = asArgs.Length > 0 ? UInt32.Parse(asArgs[0]) : 0;
            Double dSampleRate = asArgs.Length > 1 ? Double.Parse(asArgs[1]) : 48000;
            UInt32 uPageLength = asArgs.Length > 2 ? UInt32.Parse(asArgs[2]) : 1000;

            UInt32 uDrivers = AsioWrapper.ASIO4NETInitialize(0, 0);
            if (uDrivers == 0)
                return Fail("ASIO4NETInitialize");
            for (UInt32 uIndex = 0; uIndex < uDrivers; uIndex++)
            {
                String sName = AsioWrapper.ASIO4NETGetDriverName(uIndex);
                // An empty name is how the wrapper signals a bad index, as the tests also expect.
                if (sName == "")
                    return Fail("ASIO4NETGetDriverName");
                Console.WriteLine("driver {0}: {1}", uIndex, sName);
            }

            if (!AsioWrapper.ASIO4NETLoadDriver(uDriver))
                return Fail("ASIO4NETLoadDriver");
            Console.WriteLine(AsioWrapper.ASIO4NETGetDriverInfoA());
            UInt32 uChannels = AsioWrapper.ASIO4NETGetNumberChannelsAI();
            Console.WriteLine("input channels: {0}", uChannels);

            // The allowed flag is only printed; the run stops only when SetSampleRate itself
            // fails.
            Console.WriteLine("sample rate {0} allowed: {1}", dSampleRate, AsioWrapper.ASIO4NETIsSampleRateAllowed(dSampleRate));
            if (!AsioWrapper.ASIO4NETSetSampleRate(dSampleRate))
                return Fail("ASIO4NETSetSampleRate");

            if (!AsioWrapper.ASIO4NETInitDataBuffers(uPageLength))
                return Fail("ASIO4NETInitDataBuffers");
            // The array is sized from GetBufferSize, not uPageLength, because the wrapper may
            // round the request up; the tests expect 1000 to become 1024 with driver 0.
            Double[] adPage = new Double[AsioWrapper.ASIO4NETGetBufferSize()];
            Console.WriteLine("page length: {0}", adPage.Length);

            if (!AsioWrapper.ASIO4NETMeasurementStart())
                return Fail("ASIO4NETMeasurementStart");
            for (int nPage = 1; nPage <= 3; nPage++)
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Polls once a millisecond; a page that takes more than 2000 ms to arrive ends the
                // run through Fail.
                while (!AsioWrapper.ASIO4NETDataAvailable())
                {
                    if (watch.ElapsedMilliseconds > 2000)
                        return Fail("waiting 2000 ms for page " + nPage);
                    Thread.Sleep(1);
                }
                for (UInt32 uChan = 0; uChan < uChannels; uChan++)
                {
                    // One array is reused for every channel, so each line's min and max come from
                    // that channel's fill alone.
                    AsioWrapper.ASIO4NETFillDataArray(ref adPage, uChan);
                    Console.WriteLine("page {0} chan {1}: min {2:F4} max {3:F4}", nPage, uChan, adPage.Min(), adPage.Max());
                }
                // The page is released only after all channels have been read from it.
                AsioWrapper.ASIO4NETReleaseData();
            }

            AsioWrapper.ASIO4NETMeasurementStop();
            AsioWrapper.ASIO4NETExit();
            return 0;
        }

        /// <summary>
        /// Called at any stage, even before a measurement starts, so it always stops and exits the
        /// wrapper after reporting the last error.
        /// </summary>
        private static int Fail(String sCall)
        {
            Console.WriteLine("{0} failed: {1}", sCall, AsioWrapper.ASIO4NETGetLastError());
            AsioWrapper.ASIO4NETMeasurementStop();
            AsioWrapper.ASIO4NETExit();
            return 1;
        }
    }
}
