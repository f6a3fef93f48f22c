/*
 * Scans the phone's subnet for displays in one of two ways and reports progress, and each display
 * found, through the static ScanProgressUpdate event. The UDP scan sends one broadcast request and
 * probes each distinct same-subnet address that answers within the listen window. The TCP scan
 * probes every other host address, with a bounded number of probes in flight. Both hand each
 * address to ProbeAddress, which asks HAL for a display and reads its MAC before reporting it.
 * Each scan replaces the shared cancellation source, so CancelScan stops only the scan started
 * last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valmezo.IDependencyServices;
using Valmezo.Models;
using Xamarin.Forms;

namespace D6500
{
    public enum FindDisplayTypes
    {
        UDP,
        TCP,
        Display,
    }

    public class FindDisplaysEventArgs : EventArgs
    {
        public FindDisplayTypes Type;
        /// <summary>
        /// A fraction from 0 to 1 of the scan done, despite the name; reports that carry a display
        /// always give 1.
        /// </summary>
        public double Percent;
        public Display Disp;
    }

    // Looks for displays on the phone's Wi-Fi /24 only: a UDP broadcast of "GV " and a TCP probe of each address
    public static class FindDisplays
    {
        const int PORT = 9107;
        /// <summary>
        /// Length of the UDP listen window in milliseconds; replies arriving after it are not read.
        /// </summary>
        const int UDP_LISTEN_MS = 3000;
        /// <summary>
        /// Most TCP probes allowed to run at the same time.
        /// </summary>
        const int TCP_PARALLEL = 16;

        public static event EventHandler<FindDisplaysEventArgs> ScanProgressUpdate;

        private static CancellationTokenSource _cts = new CancellationTokenSource();

        public static void CancelScan() => _cts.Cancel();

        public static async Task FindDisplaysUDP()
        {
            var ct = NewScan();
            byte[] phone = PhoneAddress();
            var found = new List<Task>();
            // Bound to the phone's own address on a port the OS picks; EnableBroadcast is needed
            // for the send to the .255 address to be allowed.
            using (var udp = new UdpClient(new IPEndPoint(new IPAddress(phone), 0)) { EnableBroadcast = true })
            {
                var broadcast = new IPEndPoint(new IPAddress(new byte[] { phone[0], phone[1], phone[2], 255 }), PORT);
                byte[] request = Display.CmdWrap(Encoding.UTF8.GetBytes("GV "), 0);
                await udp.SendAsync(request, request.Length, broadcast);

                var seen = new HashSet<string>();
                var clock = Stopwatch.StartNew();
                // Each receive waits at most 100 ms, so progress is reported about ten times a
                // second; at 1500 ms elapsed the report is 0.5.
                while (clock.ElapsedMilliseconds < UDP_LISTEN_MS)
                {
                    Report(FindDisplayTypes.UDP, (double)clock.ElapsedMilliseconds / UDP_LISTEN_MS, null);
                    // Ends the wait on either the 100 ms timer or CancelScan, and is disposed at
                    // the end of each pass.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    wait.CancelAfter(100);
                    UdpReceiveResult reply;
                    // A timeout just starts the next pass. After CancelScan the filter fails, so
                    // the exception leaves FindDisplaysUDP without awaiting the probes or sending
                    // the final report.
                    try
                    {
                        reply = await udp.ReceiveAsync(wait.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        continue;
                    }
                    byte[] from = reply.RemoteEndPoint.Address.GetAddressBytes();
                    // Drops replies from outside the phone's /24, and repeat replies from an
                    // address already seen.
                    if (!from.Take(3).SequenceEqual(phone.Take(3)) || !seen.Add(reply.RemoteEndPoint.Address.ToString()))
                        continue;
                    // Not awaited here, so the loop keeps listening; all probes are awaited
                    // together once the window closes.
                    found.Add(ProbeAddress(reply.RemoteEndPoint.Address.ToString()));
                }
            }
            await Task.WhenAll(found);
            // Sent only after every probe has finished, so a report of 1 means the UDP scan is
            // over.
            Report(FindDisplayTypes.UDP, 1, null);
        }

        public static async Task FindDisplaysTCP()
        {
            var ct = NewScan();
            byte[] phone = PhoneAddress();
            // For a phone at .37 this gives 253 addresses: .1 to .254 without .37.
            var addresses = Enumerable.Range(1, 254).Where(i => i != phone[3])
                .Select(i => $"{phone[0]}.{phone[1]}.{phone[2]}.{i}").ToList();
            int done = 0;
            using var slots = new SemaphoreSlim(TCP_PARALLEL);
            var probes = addresses.Select(async address =>
            {
                // Cancelling while waiting for a slot throws here, and WhenAll then rethrows it to
                // the caller.
                await slots.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    await ProbeAddress(address);
                }
                finally
                {
                    // Released in finally, so a probe that throws still frees its slot for the
                    // next address.
                    slots.Release();
                }
                // Counted after each finished probe with Interlocked, because probes end
                // concurrently; after 127 of 253 the report is about 0.50. A probe that throws
                // skips this report.
                Report(FindDisplayTypes.TCP, (double)Interlocked.Increment(ref done) / addresses.Count, null);
            }).ToList();
            await Task.WhenAll(probes);
        }

        private static async Task ProbeAddress(string address)
        {
            Display disp = await HAL.FindDisplay(address, Display.MessagePriority.FastPing);
            // A null from HAL means no display answered at that address, and nothing is reported.
            if (disp == null) return;
            disp.MAC = await disp.GetMACAddress();   // AddorUpdateDisplay knows a display by its MAC first (its IP may have changed)
            Report(FindDisplayTypes.Display, 1, disp);
        }

        private static CancellationToken NewScan()
        {
            _cts = new CancellationTokenSource();
            return _cts.Token;
        }

        private static byte[] PhoneAddress()
        {
            string ip = DependencyService.Get<IDependencyService>().GetIPAddress();
            // IPAddress.Parse throws on a string that is not an address, which stops the scan
            // before anything is sent.
            return IPAddress.Parse(ip).GetAddressBytes();
        }

        private static void Report(FindDisplayTypes type, double percent, Display disp)
        {
            // The sender is null because the class is static.
            ScanProgressUpdate?.Invoke(null, new FindDisplaysEventArgs { Type = type, Percent = percent, Disp = disp });
        }
    }
}
