/*
 * Sends a command over TCP to a device at a given address and returns its reply bytes, with
 * retries and a per-instance admission limit. TCPcommand2 is the entry point. It picks a retry
 * count from the message priority and turns away Polling or Standard commands when too many are
 * already running. It then wraps the bytes with Display.CmdWrap and passes them to TCPcommand.
 * TCPcommand opens a fresh connection for each attempt, writes once, reads once and swallows every
 * failure. The reply goes back through Display.CmdUnwrap together with a command name cut from the
 * leading bytes; it is empty if no attempt got data.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Sockets.Plugin;
using Valmezo.Models;

namespace Valmezo.Controllers
{
    public class MySocket
    {
        const Int32 TCPPORT_COMMCHAN = 9107;

        private readonly object LockCount_Lock = new object();
        /// <summary>
        /// Counts the TCPcommand2 calls on this instance that were admitted but have not finished.
        /// It is read and changed only under LockCount_Lock, and it is what turns low-priority
        /// commands away while others are running.
        /// </summary>
        private int LockCount = 0;

        /// <summary>
        /// Makes up to MaxCmdAttempts tries, capped at 100, and returns the reply from the first
        /// attempt that reads at least one byte. When MaxCmdAttempts is zero or less, or every
        /// attempt fails, the result is an empty array and no exception escapes.
        /// </summary>
        public async Task<byte[]> TCPcommand(string CmdName, byte[] cmdBytes, string address, int MaxCmdAttempts)
        {
            // Each attempt does a single Read, so a reply longer than 512 bytes, or one arriving
            // in several pieces, is cut to what that first Read returns.
            Byte[] bytes = new Byte[512];
            int bytes_read = 0;

            int CmdAttempts = 0;     //Avoid infinite loop

            if (MaxCmdAttempts > 100) { MaxCmdAttempts = 100; }	//Never spin more than 100 times

            while (CmdAttempts < MaxCmdAttempts)
            {
                CmdAttempts++;

                using (var ct = new CancellationTokenSource()) //used to Cancel
                using (var pclient = new TcpSocketClient())
                {
                    try
                    {
                        ct.CancelAfter(1000); //1000 Ct timeout

                        await pclient.ConnectAsync(address, TCPPORT_COMMCHAN, false, ct.Token);    //Normal mode was giving me "Connection refused errors"

                        if (!pclient.Socket.Connected) { continue; }
                        if (pclient.WriteStream == null || !pclient.WriteStream.CanWrite) { continue; }

                        pclient.WriteStream.WriteTimeout = 1000;
                        pclient.ReadStream.ReadTimeout = 1000;

                        pclient.WriteStream.Write(cmdBytes, 0, cmdBytes.Length); //Send it
                        pclient.WriteStream.Flush();
                        // bytes_read carries over between attempts, but it only becomes positive
                        // on the attempt that breaks, so a positive value after the loop always
                        // means success.
                        bytes_read = pclient.ReadStream.Read(bytes, 0, bytes.Length);    //get reply

                        if (bytes_read < 1) { continue; }

                        break; //Post Command successfully
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (NullReferenceException)
                    {	//not getting connection
                    }
                    catch (AggregateException)
                    {	//Time Out
                    }
                    catch (IOException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs on success, on continue and after any caught exception, so each
                        // attempt's client is disconnected before the next one is created; errors
                        // while disconnecting are ignored.
                        try
                        {
                            await pclient.DisconnectAsync();
                            pclient.Dispose();
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Copies only the received bytes: 12 bytes read gives a 12-byte array, and 0 gives an
            // empty one.
            Byte[] buffer = new Byte[bytes_read];
            if (bytes_read > 0) { Buffer.BlockCopy(bytes, 0, buffer, 0, bytes_read); }
            return buffer;
        }

        /// <summary>
        ///  TCP/IP Command with protection mechanisms.
        /// </summary>
        /// <param name="cmdBytes"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public async Task<byte[]> TCPcommand2(byte[] cmdBytes, string address, int pin, Valmezo.Models.Display.MessagePriority pri) 
        {
            //max commands to attempt
            int MaxCmdAttempts;

            //Command Name
            int indexofEnter;
            // The command-name prefix is 7 bytes when the command starts with '*' or '?',
            // otherwise 3. cmdBytes must be non-empty and at least that long, or the indexing here
            // or GetString below throws.
            if (cmdBytes[0] == (byte)'*' || cmdBytes[0] == (byte)'?')
            { indexofEnter = 7; }
            else
            { indexofEnter = 3; }

            switch (pri)
            {
                case Valmezo.Models.Display.MessagePriority.Polling:
                default:
                    MaxCmdAttempts = 1;
                    break;
                case Valmezo.Models.Display.MessagePriority.FastPing:
                    MaxCmdAttempts = 2;
                    break;
                case Valmezo.Models.Display.MessagePriority.Standard:
                    MaxCmdAttempts = 10;
                    break;
                case Valmezo.Models.Display.MessagePriority.Critical:
                    MaxCmdAttempts = 20;
                    break;
            }

            // A null or empty address returns an empty reply without touching the in-flight
            // counter.
            if (string.IsNullOrEmpty(address))
            {
                return new byte[0];
            }

            ///////////
            //// CHECK COMMAND BUFFER FULL
            ///////////
            //Lock the object to prevent parallel use.

            lock (LockCount_Lock)
            {
                if (LockCount < 0)
                {
                    LockCount = 0;
                }
                //With dequeing being more forced, we do not actually need to que. Just accept the comment, if the thread is not full. Let the command Que be flushed
                switch (pri)
                {
                    // Polling is refused if anything is in flight. Standard is refused once three
                    // are in flight: a count of 2 still admits, making 3. Critical, FastPing and
                    // any other value are always admitted. A refusal throws a plain Exception and
                    // leaves the count unchanged.
                    case Valmezo.Models.Display.MessagePriority.Polling:
                        if (LockCount > 0) { throw new Exception("Polling Que Full"); };
                        break;
                    case Valmezo.Models.Display.MessagePriority.Standard:
                        if (LockCount > 2) { throw new Exception("Standard Que Full"); };
                        break;
                    case Valmezo.Models.Display.MessagePriority.Critical:
                    default:
                        break;
                }

                LockCount += 1;
            }  //end lock

            string CmdName = System.Text.Encoding.UTF8.GetString(cmdBytes, 0, indexofEnter);

            byte[] reply;

            try
            {
                var Cmd = Valmezo.Models.Display.CmdWrap(cmdBytes, pin);
                reply = await TCPcommand(CmdName, Cmd, address, MaxCmdAttempts);
            }
            finally
            {
                // The slot is released in finally, so a throw from CmdWrap or TCPcommand still
                // frees it.
                lock (LockCount_Lock)
                {
                    LockCount -= 1;
                }
            }

            return Valmezo.Models.Display.CmdUnwrap(CmdName, reply);
        }

    }
}
