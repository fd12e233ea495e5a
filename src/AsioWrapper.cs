/*
 * Bridges a native ASIO interface library to managed callers as static methods, and turns its
 * per-block data callback into two alternating pages of samples that an application reads by
 * polling. Each public wrapper logs its call, returns a fallback once the library has been found
 * missing, catches any exception into m_sLastError and maps native integer results to booleans or
 * strings. ASIO4NETInitialize comes first, since it registers the callback and is the only call
 * that sets the missing-library flag. ASIO4NETInitDataBuffers sizes the pages and
 * ASIO4NETMeasurementStart rebuilds them. A read loop then calls ASIO4NETDataAvailable,
 * ASIO4NETFillDataArray per channel and ASIO4NETReleaseData. The callback and the application
 * share the page arrays, the read and write page indices and one ready flag per page, and they
 * coordinate only through those flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

namespace Asio4Net
{
    public static class AsioWrapper
    {
        /// <summary>
        /// Number of pages that alternate between callback and application; ASIO4NETReleaseData
        /// wraps the read index modulo this, while the callback toggles the write index between 0
        /// and 1 directly.
        /// </summary>
        private const Int32 nWechselBuffer = 2;
        /// <summary>
        /// Channel count read from the library in ASIO4NETInitDataBuffers; the callback copies
        /// exactly this many channels per block.
        /// </summary>
        private static UInt32       m_nChannelsAI;
        /// <summary>
        /// Managed-side text of the last caught exception, cleared at the start of most wrappers
        /// and appended to the native error text by ASIO4NETGetLastError.
        /// </summary>
        private static String       m_sLastError;
        /// <summary>
        /// One native sample pointer per channel, written by the library through
        /// ASIOInterfaceGetChannelBufferPointer; the callback reads m_uASIOBufferLength doubles
        /// from each.
        /// </summary>
        private static unsafe Double*[] m_adASIODataBuffers;
        /// <summary>
        /// Sample pages indexed [page][channel][sample]; each channel array holds the page length
        /// in samples set by ASIO4NETInitDataBuffers.
        /// </summary>
        private static Double[][][] m_aaadData;

        /// <summary>
        /// Called by the library each time a block of m_uASIOBufferLength samples per channel is
        /// ready. It appends the block to the current write page at m_uASIO4NETBufferWriteIndex,
        /// releases the native block, and once the page is full flags it for the application and
        /// switches to the other page. Each of its three return paths calls
        /// ASIOInterfaceReleaseData once.
        /// </summary>
        unsafe private static void ASIO4NETDataAvailableCallback()
        {
            // The counter is incremented even when tracing is off, because the format arguments
            // are evaluated before WriteLineIf tests the switch.
            Trace.WriteLineIf(m_bDebugFunctionCallDuringAcquisition,String.Format("{0}{1}", "ASIO4NETDataAvailableCallback()...", ++m_uDisplayDataCounter));

            // The wait is counted in steps: 1000 / 1 gives 1000 sleeps of 1 ms each, and since a
            // sleep can last longer than asked, the real wait can run past 1000 ms.
            int nMaxTestMilliSecs = 1000;
            int nStepInterval = 1;
            int nCheckCounter = nMaxTestMilliSecs / nStepInterval;

            int nCountLoop;
            // Waits while the application still holds the page this block would go into; the flag
            // is cleared by ASIO4NETReleaseData or ASIO4NETMeasurementStop.
            for (nCountLoop = 0; m_abWaitForApplicationToReadData[m_uWechselBufferIndexWrite] && nCountLoop < nCheckCounter; nCountLoop++)
            {
                Thread.Sleep(nStepInterval);
            }
            // On timeout the block is dropped and released, so the driver is not left waiting. The
            // write index does not advance, so the page keeps its earlier contents at this position.
            if (nCountLoop >= nCheckCounter)
            {
                Trace.WriteLine(String.Format("*** {0}failed: Timeout {1} ms. Application did not take over data.", "ASIO4NETDataAvailableCallback()...", nMaxTestMilliSecs));
                NativeMethods.ASIOInterfaceReleaseData();
                return;
            }
            // Until ASIO4NETInitDataBuffers has built the pages there is nowhere to copy to, so
            // the block is released and skipped without moving the write index.
            if (m_aaadData == null || m_aaadData.Length == 0)
            {
                Trace.WriteLineIf(m_bDebugFunctionCallDuringAcquisition, "ASIO4NETDataAvailableCallback()...Data Arrays not initialized. Calling ASIOInterfaceReleaseData()...");
                NativeMethods.ASIOInterfaceReleaseData();
                return;
            }

            // Copies into the write page at the running offset: with blocks of 256 and a write
            // index of 512, samples 512 to 767 of each channel are filled. Offset plus block
            // length must stay within the page, which the rounding in ASIO4NETInitDataBuffers
            // keeps.
            for (int nCountChannel = 0; nCountChannel < m_nChannelsAI; nCountChannel++)
            {
                Marshal.Copy((IntPtr)(m_adASIODataBuffers[nCountChannel]), m_aaadData[m_uWechselBufferIndexWrite][nCountChannel],
                             (Int32)m_uASIO4NETBufferWriteIndex,
                             (Int32)m_uASIOBufferLength);
            }
            Trace.WriteLineIf(m_bDebugFunctionCallDuringAcquisition, "ASIO4NETDataAvailableCallback()...finished. Calling ASIOInterfaceReleaseData()...");

            // The native block is released only after every channel has been copied out of it.
            NativeMethods.ASIOInterfaceReleaseData();

            // Equality, not greater-or-equal, ends the page, so it relies on the page length being
            // a whole number of blocks: for a page of 1024 and blocks of 256 the index runs 0,
            // 256, 512, 768 and reaches 1024 after the fourth block.
            m_uASIO4NETBufferWriteIndex += m_uASIOBufferLength;
            if (m_uASIO4NETBufferWriteIndex == m_uASIO4NETBufferLength)
            {   m_uASIO4NETBufferWriteIndex = 0;
                // The page is handed to the application before the write index moves on. The read
                // index moves only in ASIO4NETReleaseData, so a page the application still holds
                // stays its read page.
                m_abWaitForApplicationToReadData[m_uWechselBufferIndexWrite] = true;

                // The page switched to may still be flagged; the next callback then waits on it in
                // the loop above.
                if (m_uWechselBufferIndexWrite == 0)
                {
                    m_uWechselBufferIndexWrite = 1;
                }
                else
                {
                    m_uWechselBufferIndexWrite = 0;
                }
            }
        }

        // Converts a C style string to managed C# string
        private static unsafe String getStringFromBytePtr(byte* pb)
        {
            // Each byte becomes one char with the same code, so bytes above 127 map to Latin-1
            // characters and no multi-byte decoding happens; a zero first byte gives the empty
            // string.
            string sLongString = "";

            // While pointer is accessing memory, check if the next character is an End Of String
            for (int i = 0; pb[i] != '\0'; i++)
            {
                // Add character from unmanaged memory to managed string
                sLongString += ((char)pb[i]).ToString();
            }
            return (sLongString);
        }

        /// <summary>
        /// Clears both the managed message and the library's own error state; once the library is
        /// known to be missing, neither is cleared.
        /// </summary>
        public static void ASIO4NETClearLastError()
        {
            Trace.WriteLineIf(m_bDebugFunctionCalls, "ASIO4NETClearLastError()...");

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** ASIO4NETClearLastError()... not called (missing 'ASIOInterface64.dll')");
                return;
            }
            try
            {
                m_sLastError = "";

                NativeMethods.ASIOInterfaceClearLastError();
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            return;
        }

        /// <summary>
        /// Returns the library's error text, followed after a space by the managed exception text
        /// when there is one; with the library missing it returns a fixed message instead.
        /// </summary>
        unsafe public static String ASIO4NETGetLastError()
        {
            Trace.WriteLineIf(m_bDebugFunctionCalls, "ASIOWrapperGetLastError()...");
            string sRet = "";

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** ASIOWrapperGetLastError()... not called (missing 'ASIOInterface64.dll')");
                sRet = "'ASIOInterface64.dll' not found";
                return (sRet);
            }
            try
            {
                byte* pSz = NativeMethods.ASIOInterfaceGetLastErrorA();
                sRet = getStringFromBytePtr(pSz);

                if (m_sLastError != "")
                    sRet = sRet + " " + m_sLastError;
            }
            catch (System.Exception ex)
            { 
                m_sLastError = ex.Message;
                sRet = m_sLastError;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine("ASIOWrapperGetLastError()... returns '" + sRet + "'");
            return (sRet);
        }
		
        /// <summary>
        /// Stores the two trace switches, initializes the library and registers the data callback.
        /// The library's Int32 result is cast to UInt32, so a native -1 comes back as 4294967295.
        /// </summary>
        public static UInt32 ASIO4NETInitialize(Int32 bDebugFunctionCalls, Int32 bDebugFunctionCallsDuringAcquisition)
        {
            string sCalledWithParams = String.Format("ASIOWrapperInitialize(bDebugFunctionCalls {0}, bDebugFunctionCallsDuringAcquisition {1})...",
                                                        (bDebugFunctionCalls == 0 ? "FALSE" : "TRUE"),
                                                        (bDebugFunctionCallsDuringAcquisition == 0 ? "FALSE" : "TRUE"));
            // This trace uses the switch from before this call; its default is true, so a first
            // call is logged.
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);
            Int32 nRet = 0;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return ((UInt32)nRet);
            }
            try
            {
                // The switches are set before the native call so the callback and all later
                // wrappers trace with them.
                m_bDebugFunctionCalls = (bDebugFunctionCalls != 0);
                m_bDebugFunctionCallDuringAcquisition = (bDebugFunctionCallsDuringAcquisition != 0);

                m_sLastError = "";

                nRet = NativeMethods.ASIOInterfaceInitialize(bDebugFunctionCalls, bDebugFunctionCallsDuringAcquisition);

                // Create an instance of the callback function and pass it to the dll
                m_pfDataAvailable = new CallbackDefDataAvailable(ASIO4NETDataAvailableCallback);
                // The delegate is kept in the static field m_pfDataAvailable so it stays reachable
                // while the library holds its function pointer; a delegate referenced only from
                // native code could be collected by the garbage collector.
                NativeMethods.ASIOInterfaceSetCallbackPtr(m_pfDataAvailable);
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                // Only a missing library sets the flag, and other exceptions leave it false. Once
                // set, every public wrapper except ASIO4NETGetBufferSize, ASIO4NETDataAvailable,
                // ASIO4NETReleaseData and ASIO4NETFillDataArray returns its fallback without
                // calling the library.
                m_bASIOInterfaceDLLNotFound = ex is DllNotFoundException;
                Trace.Write(m_sLastError);
            }

            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns '{1}'", sCalledWithParams, nRet));
            return ((UInt32)nRet);
        }

        /// <summary>
        /// Returns the library's name for driver index uIndex, or an empty string if the call
        /// throws.
        /// </summary>
        unsafe public static String ASIO4NETGetDriverName(UInt32 uIndex)
        {
            string sCalledWithParams = String.Format("ASIOWrapperGetDriverName(Index {0})...", uIndex);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);
    
            string sRet = "";

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                sRet = "'ASIOInterface64.dll' not found";
                return (sRet);
            }
            try
            {
                m_sLastError = "";

                byte* pSz = NativeMethods.ASIOInterfaceGetDriverName(uIndex);
                sRet = getStringFromBytePtr(pSz);
            }
            catch (System.Exception ex)
                {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(sCalledWithParams + " returns '" + sRet + "'");
            return (sRet);
        }

        /// <summary>
        /// Signature of the native data callback: no arguments and no result, marshalled as a
        /// StdCall function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallbackDefDataAvailable();   // Delegate Definition
        internal static CallbackDefDataAvailable m_pfDataAvailable = null;
        private static Boolean m_bDebugFunctionCalls = true;
        private static Boolean m_bDebugFunctionCallDuringAcquisition = false;
        /// <summary>
        /// One ready flag per page, true from the moment the callback fills the page until the
        /// application releases it; while it is true the callback will not write into that page.
        /// </summary>
        private static Boolean[] m_abWaitForApplicationToReadData = new Boolean[nWechselBuffer];

        private static Boolean m_bASIOInterfaceDLLNotFound = false;

        /// <summary>
        /// Samples per channel in each native block, written by the library during
        /// ASIO4NETInitDataBuffers.
        /// </summary>
        private static UInt32 m_uASIOBufferLength = 0;
        /// <summary>
        /// Page length in samples per channel, a whole multiple of m_uASIOBufferLength when set by
        /// ASIO4NETInitDataBuffers; ASIO4NETGetBufferSize returns it.
        /// </summary>
        private static UInt32 m_uASIO4NETBufferLength = 0;
        /// <summary>
        /// Next sample offset in the current write page; the callback advances it by one block at a
        /// time and resets it to 0 at the end of each page, and ASIO4NETInitDataBuffers also resets
        /// it.
        /// </summary>
        private static UInt32 m_uASIO4NETBufferWriteIndex = 0;

        /// <summary>
        /// Page the application reads. Only ASIO4NETReleaseData moves it forward, and
        /// ASIO4NETInitDataBuffers resets it.
        /// </summary>
        private static UInt32 m_uWechselBufferIndexRead = 0;
        /// <summary>
        /// Page the callback writes, switched by the callback each time a page fills.
        /// </summary>
        private static UInt32 m_uWechselBufferIndexWrite = 0;

        /// <summary>
        /// Counts callbacks for the trace output only.
        /// </summary>
        private static UInt32 m_uDisplayDataCounter = 0;

        /// <summary>
        /// Loads the driver at uIndex; a nonzero native result counts as success.
        /// </summary>
        unsafe public static Boolean ASIO4NETLoadDriver(UInt32 uIndex)
        {
            string sCalledWithParams = String.Format("ASIO4NETLoadDriver(Driver number {0})...", uIndex);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                m_sLastError = "'ASIOInterface64.dll' not found"; return (bRet);
            }
            try
            {
                bRet = NativeMethods.ASIOInterfaceLoadDriver(uIndex) != 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }

        /// <summary>
        /// Shuts the library down; unlike most wrappers it does not clear m_sLastError first.
        /// </summary>
        public static void ASIO4NETExit()
        {
            string sCalledWithParams = "ASIO4NETExit()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                m_sLastError = "'ASIOInterface64.dll' not found"; return;
            }
            try
            {
                NativeMethods.ASIOInterfaceExit();
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(sCalledWithParams + "finished");
            return;
        }

        unsafe public static String ASIO4NETGetDriverInfoA()
        {
            string sCalledWithParams = "ASIO4NETGetDriverInfoA()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            string sRet = "";

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                sRet = "'ASIOInterface64.dll' not found";
                return (sRet);
            }
            try
            {
                m_sLastError = "";
                byte* pSz = NativeMethods.ASIOInterfaceGetDriverInfoA();
                sRet = getStringFromBytePtr(pSz);
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(sCalledWithParams + " returns '" + sRet + "'");
            return (sRet);
        }

        /// <summary>
        /// Reports whether the library says a measurement is running; the result is also false when
        /// the call throws or the library is missing.
        /// </summary>
        public static Boolean ASIO4NETMeasurementRunning()
        {
            string sCalledWithParams = "ASIO4NETMeasurementRunning()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = (NativeMethods.ASIOInterfaceMeasurementRunning() != 0);
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams,bRet ? "TRUE" : "FALSE"));
            return (bRet);
        }

        /// <summary>
        /// The data pages are rebuilt before the native start, using the page length kept from the
        /// previous ASIO4NETInitDataBuffers call, so no callback sees them replaced.
        /// </summary>
        public static Boolean ASIO4NETMeasurementStart()
        {
	        string sCalledWithParams = "ASIO4NETMeasurementStart()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            // Reuses the rounded length, which is already a whole number of blocks: 1024 % 256 is
            // 0, so the page length stays 1024 unless the library now reports a different block
            // size.
            ASIO4NETInitDataBuffers(m_uASIO4NETBufferLength);

            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceMeasurementStart()!= 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }

            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, bRet? "OK" : "NOK"));
		    return (bRet);
        }

        /// <summary>
        /// Releases the application's hold on both pages around the native stop. Clearing the flags
        /// first lets a callback waiting in its 1000 ms loop finish. Clearing them again after the
        /// stop drops any page the callback flagged in between, so no page is left marked ready.
        /// </summary>
        public static Boolean ASIO4NETMeasurementStop()
        {
            string sCalledWithParams = "ASIO4NETMeasurementStop()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";

                for (int nPage = 0; nPage < nWechselBuffer; nPage++)
                    m_abWaitForApplicationToReadData[nPage] = false;
                // ASIOInterfaceReleaseData is called on both sides of the stop, as the callback
                // itself does after each block.
                NativeMethods.ASIOInterfaceReleaseData();
                bRet = NativeMethods.ASIOInterfaceMeasurementStop() != 0;
                for (int nPage = 0; nPage < nWechselBuffer; nPage++)
                    m_abWaitForApplicationToReadData[nPage] = false;
                NativeMethods.ASIOInterfaceReleaseData();
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }

        /// <summary>
        /// Opens the driver's control panel through the library; a nonzero native result counts as
        /// success.
        /// </summary>
        public static Boolean ASIO4NETControlPanel()
        {
            string sCalledWithParams = "ASIO4NETControlPanel()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceControlPanel() != 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));

            return (bRet);
        }

        /// <summary>
        /// Asks the library for the channel count directly; unlike ASIO4NETInitDataBuffers it does
        /// not store the value.
        /// </summary>
        public static UInt32 ASIO4NETGetNumberChannelsAI()
        {
            string sCalledWithParams = "ASIO4NETGetNumberChannelsAI()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            UInt32 uRet = 0;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (uRet);
            }
            try
            {
                m_sLastError = "";
                uRet = NativeMethods.ASIOInterfaceGetNumberChannelsAI();
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, uRet));
		    return (uRet);
        }
     
        /// <summary>
        /// Returns the page length held here without calling the library, so it reports the rounded
        /// size from ASIO4NETInitDataBuffers, or 0 before that call.
        /// </summary>
        public static UInt32 ASIO4NETGetBufferSize()
        {
            string sCalledWithParams = "ASIO4NETGetBufferSize()...";
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            UInt32 uRet = m_uASIO4NETBufferLength;

            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, uRet));
            return (uRet);
        }
 
        /// <summary>
        /// Rebuilds both pages and the native channel pointers for nBufferSizeInSamples samples per
        /// channel, rounded up to whole native blocks, and resets both indices to the start. The
        /// callback skips every block until this has run, since it copies into the arrays built
        /// here.
        /// </summary>
        unsafe public static Boolean ASIO4NETInitDataBuffers(UInt32 nBufferSizeInSamples)
        {
            string sCalledWithParams = String.Format("ASIO4NETInitDataBuffers(nBufferSizeInSamples {0})...", nBufferSizeInSamples);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = true;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                bRet = false;
                return (bRet);
            }
       
            try
            {
                m_sLastError = "";

                // The channel count is read fresh here and kept for the callback and
                // ASIO4NETFillDataArray.
                m_nChannelsAI = NativeMethods.ASIOInterfaceGetNumberChannelsAI();
                m_adASIODataBuffers = new Double*[m_nChannelsAI];

                m_aaadData = new Double[nWechselBuffer][][];
                for (int nPage = 0; nPage < nWechselBuffer; nPage++)
                    m_aaadData[nPage] = new Double[m_nChannelsAI][];

                for (UInt32 nChan = 0; nChan < m_nChannelsAI; nChan++)
                {
                    // Passing the array element and the length field by ref lets the library write
                    // the channel pointer and the block length straight into this class's fields.
                    NativeMethods.ASIOInterfaceGetChannelBufferPointer(nChan, ref m_adASIODataBuffers[nChan], ref m_uASIOBufferLength);

                    // The page length is recomputed on every channel from the block length just
                    // reported; each channel's arrays use the value from its own pass, and the
                    // last pass leaves the value the callback uses. A block length of 0 makes the
                    // modulo throw DivideByZeroException, which the catch turns into a false
                    // result.
                    if (nBufferSizeInSamples % m_uASIOBufferLength == 0)
                    {
                        m_uASIO4NETBufferLength = nBufferSizeInSamples;
                    }
                    else
                    {	// adjust to ASIO internal buffer size
                        // Rounds up to the next whole block: with 1000 requested and blocks of
                        // 256, 1000 % 256 is 232, so the page becomes 1000 + (256 - 232) = 1024.
                        m_uASIO4NETBufferLength = nBufferSizeInSamples + (m_uASIOBufferLength - (nBufferSizeInSamples % m_uASIOBufferLength));
                    }

                    for (int nPage = 0; nPage < nWechselBuffer; nPage++)
                        m_aaadData[nPage][nChan] = new Double[m_uASIO4NETBufferLength];
                }
                // Restarting at offset 0 keeps the write position inside the new pages, which may
                // be shorter than the old ones. The ready flags are not touched here;
                // ASIO4NETMeasurementStop and ASIO4NETReleaseData clear them.
                m_uASIO4NETBufferWriteIndex = 0;

                // Read starts on the page that is filled first. Its flag is set only once the page
                // is full, so the application never sees the page being filled as ready.
                m_uWechselBufferIndexRead = 0;
                m_uWechselBufferIndexWrite = 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
                bRet = false;
            }
            

            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0} returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return bRet;
        }

        /// <summary>
        /// Polled by the application: true when the current read page has been filled and not yet
        /// released. It neither calls the library nor checks whether the library is present.
        /// </summary>
        public static Boolean ASIO4NETDataAvailable()
        { 	String sCalledWithParams = "ASIO4NETDataAvailable()...";
	
            Boolean bRet = m_abWaitForApplicationToReadData[m_uWechselBufferIndexRead];

            if (m_bDebugFunctionCallDuringAcquisition) Trace.WriteLine(sCalledWithParams + " returns " + bRet.ToString());
            return (bRet);
        }

        /// <summary>
        /// Hands the read page back to the callback and moves the read index to the next page.
        /// Until this is called, the callback waits up to 1000 ms and then drops blocks.
        /// </summary>
        public static void ASIO4NETReleaseData()
        {
	        string sCalledWithParams = "ASIO4NETReleaseData()...";
            Trace.WriteLineIf(m_bDebugFunctionCallDuringAcquisition, sCalledWithParams);

            // Only a flagged page is released, so calling this with no data ready neither moves
            // the read index nor unblocks the callback.
            if (m_abWaitForApplicationToReadData[m_uWechselBufferIndexRead])
            {
                m_abWaitForApplicationToReadData[m_uWechselBufferIndexRead] = false;
                // With two pages the read index runs 0, 1, 0, 1 and so on.
                m_uWechselBufferIndexRead = (m_uWechselBufferIndexRead + 1) % nWechselBuffer;
            }
        }

        /// <summary>
        /// Passes a buffer size to the library; it does not change the page length used here, which
        /// only ASIO4NETInitDataBuffers sets.
        /// </summary>
        public static Boolean ASIO4NETSetBufferSize(UInt32 uBufferSize)
        {
            string sCalledWithParams = String.Format("ASIO4NETSetBufferSize(BufferSize {0})...", uBufferSize);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceSetBufferSize(uBufferSize) != 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0}returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }

        /// <summary>
        /// Copies one channel of the current read page into adDest from index 0. The read page is
        /// used whether or not it is flagged, so callers check ASIO4NETDataAvailable first.
        /// </summary>
        unsafe public static void ASIO4NETFillDataArray(ref Double[] adDest, UInt32 uChan)
        {
            string sCalledWithParams = String.Format("ASIO4NETFillDataArray(chan {0})...", uChan);
            Trace.WriteLineIf(m_bDebugFunctionCallDuringAcquisition, sCalledWithParams);

            // uChan must be below both the stored channel count and adDest.Length; otherwise the
            // call only traces and returns, leaving adDest unchanged.
            UInt32 uBufferChan = (UInt32)Math.Min(m_adASIODataBuffers.Length, adDest.Length);
            if (uChan >= uBufferChan)
            {
                Trace.WriteLine(String.Format("***{0}failed: chan out of range (0..{1}", sCalledWithParams, uBufferChan - 1));
                return;
            }
            // adDest must hold at least the page length, or CopyTo throws ArgumentException, which
            // this method does not catch.
            m_aaadData[m_uWechselBufferIndexRead][uChan].CopyTo(adDest,0);
            return;
        }

        /// <summary>
        /// Passes dFullScale for channel uChan to the library; a nonzero native result counts as
        /// success.
        /// </summary>
        public static Boolean ASIO4NETSetFullScale(UInt32 uChan, Double dFullScale)
        {
            string sCalledWithParams = String.Format("ASIO4NETSetFullScale(Chan {0}, FullSCale  {1})...", uChan, dFullScale);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceSetFullScale(uChan, dFullScale)!=0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0}returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }

        /// <summary>
        /// Asks the library whether dSampleRate is accepted; the result is also false when the call
        /// throws or the library is missing.
        /// </summary>
        public static Boolean ASIO4NETIsSampleRateAllowed(Double dSampleRate)
        {
            string sCalledWithParams = String.Format("ASIO4NETIsSampleRateAllowed(Samplerate {0})...", dSampleRate);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceIsSampleRateAllowed(dSampleRate) != 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0}returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }
        
        /// <summary>
        /// Sets the sample rate through the library. The pages are not resized, because their
        /// length is counted in samples.
        /// </summary>
        public static Boolean ASIO4NETSetSampleRate(Double dSampleRate)
        {
            string sCalledWithParams = String.Format("ASIO4NETSetSampleRate(Samplerate {0})...", dSampleRate);
            Trace.WriteLineIf(m_bDebugFunctionCalls, sCalledWithParams);

            Boolean bRet = false;

            if (m_bASIOInterfaceDLLNotFound)
            {
                Trace.WriteLine("*** " + sCalledWithParams + " not called (missing 'ASIOInterface64.dll')");
                return (bRet);
            }
            try
            {
                m_sLastError = "";
                bRet = NativeMethods.ASIOInterfaceSetSampleRate(dSampleRate) != 0;
            }
            catch (System.Exception ex)
            {
                m_sLastError = ex.Message;
                Trace.Write(m_sLastError);
            }
            if (m_bDebugFunctionCalls) Trace.WriteLine(String.Format("{0}returns {1}", sCalledWithParams, bRet ? "OK" : "NOK"));
            return (bRet);
        }

        /// <summary>
        /// P/Invoke declarations for the native library, all using the Cdecl convention. Byte*
        /// results are read as zero-terminated strings by getStringFromBytePtr, and this class
        /// never frees them.
        /// </summary>
        internal static class NativeMethods
        {
            // ASIOInterface64.dll
            public const string ASIOInterfaceDllName = "ASIOInterface64.dll";

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern unsafe Byte* ASIOInterfaceGetLastErrorA();

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ASIOInterfaceClearLastError();

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern unsafe Byte* ASIOInterfaceGetDriverInfoA();

            // Initialize (const Boolean bDebugFunctionCall, const Boolean bDebugFunctionCallDuringAcquisition)
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceInitialize(Int32 bDebugFunctionCall, Int32 bDebugFunctionCallDuringAcquisition);

            // GetDriverName (const USINT uIndex)
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern unsafe Byte* ASIOInterfaceGetDriverName(UInt32 uIndex);

            // LoadDriver (const USINT uIndex)
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceLoadDriver(UInt32 uIndex);

            // Test ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ASIOInterfaceTest();

            // Exit ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ASIOInterfaceExit();

            // MeasurementRunning ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceMeasurementRunning();

            // MeasurementStart ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceMeasurementStart();

            // MeasurementStop ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceMeasurementStop();

            // ControlPanel ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceControlPanel();

            // GetNumberChannelsAI ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern UInt32 ASIOInterfaceGetNumberChannelsAI();

            /// <summary>
            /// Called by the callback once per block after copying, and twice by
            /// ASIO4NETMeasurementStop.
            /// </summary>
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ASIOInterfaceReleaseData();

            // GetChannelBufferPointer ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern unsafe Int32 ASIOInterfaceGetChannelBufferPointer(UInt32 uChan, ref Double* pdBuf, ref UInt32 puLength);

            // SetBufferSize ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern UInt32 ASIOInterfaceSetBufferSize(UInt32 uBufferSize);

            // SetCallbackPtr ()
            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ASIOInterfaceSetCallbackPtr(CallbackDefDataAvailable pfDataAvailable);

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceSetFullScale(UInt32 uChan, Double dFullScale);

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceIsSampleRateAllowed(Double dSampleRate);

            [DllImport(ASIOInterfaceDllName, CallingConvention = CallingConvention.Cdecl)]
            public static extern Int32 ASIOInterfaceSetSampleRate(Double dSampleRate);
        }
    }
}
